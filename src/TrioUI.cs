/*
 * Three MonoBehaviours draw IMGUI overlays and coordinate effects over Photon. GhostCards gives
 * dead players in a multiplayer level a recurring three-card hand. A keypress broadcasts the
 * chosen card as event 151 to every client, including the sender, and each client shows a toast
 * and applies the effect. MapCounter recounts scanned and unscanned valuables twice a second while
 * the map is open. PlayerSizeSync publishes each client's configured size as a Photon player
 * property every second, and the master client applies it to every avatar through ScalerCore.
 * GhostCards.ScaleLiving writes PlayerSizeSync.PauseUntil, which stops that reapplication while a
 * group resize is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TrioMod;

/// <summary>Cartes fantôme : les joueurs morts reçoivent régulièrement 3 cartes
/// dont au moins une positive et une négative ; appui sur 1/2/3. L'effet est
/// diffusé à tout le monde.</summary>
public class GhostCards : MonoBehaviour
{
    /// <summary>
    /// The sender and OnEvent must agree on this code; the payload is an object array holding the
    /// card as an int and the sender's name.
    /// </summary>
    const byte EvCard = 151;

    enum Card { Soin, Souffle, Oeil, Lune, CrochePatte, Mini, Bourrasque, Geant }
    /// <summary>
    /// The Good flag drives both the drawing split and the line colour; Draw indexes [1], so each
    /// side needs at least two cards.
    /// </summary>
    static readonly Dictionary<Card, (string Name, string Desc, bool Good)> Info = new()
    {
        { Card.Soin, ("Soin d'outre-tombe", "+30 PV aux vivants", true) },
        { Card.Souffle, ("Second souffle", "Énergie au max", true) },
        { Card.Oeil, ("Œil du fantôme", "Révèle 3 objets non scannés", true) },
        { Card.Lune, ("Pas lunaire", "Gravité réduite 10 s", true) },
        { Card.CrochePatte, ("Croche-patte", "Les vivants se cassent la figure", false) },
        { Card.Mini, ("Mini-moi", "Les vivants rapetissent 20 s", false) },
        { Card.Bourrasque, ("Bourrasque", "Projette les vivants au hasard", false) },
        { Card.Geant, ("Géant maladroit", "Les vivants grandissent 15 s", false) }
    };

    Card[] hand;
    float readyAt = -1f;
    bool wasGhost;
    readonly List<(string Text, float Until)> toasts = new();
    GUIStyle box, title, line, toastStyle;

    void Awake()
    {
        // Every scene load clears the hand and ghost tracking, so the next level starts a new
        // first-delay countdown.
        SceneManager.sceneLoaded += (_, _) => { hand = null; wasGhost = false; readyAt = -1f; };
    }

    void OnEnable() => PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    void OnDisable() => PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;

    /// <summary>Au moins un joueur encore vivant.</summary>
    static bool AnyoneAlive()
    {
        GameDirector director = GameDirector.instance;
        return director != null && director.PlayerList.Any(p => p != null && !p.isDisabled);
    }

    /// <summary>
    /// All of these conditions must hold; once no living player remains, nobody is a ghost any
    /// more.
    /// </summary>
    static bool IsGhost => Plugin.GhostEnabled.Value
                           && SemiFunc.IsMultiplayer() && SemiFunc.RunIsLevel()
                           && PlayerAvatar.instance != null && PlayerAvatar.instance.isDisabled
                           && AnyoneAlive();

    void Update()
    {
        bool ghost = IsGhost;
        // Only the frame the player becomes a ghost schedules the first hand.
        if (ghost && !wasGhost)
            readyAt = Time.time + Plugin.GhostFirstDelay.Value;
        wasGhost = ghost;

        if (!ghost)
        {
            hand = null;
            return;
        }
        // A hand is drawn once the timer passes and kept until a card is picked.
        if (hand == null && Time.time >= readyAt)
            hand = Draw();
        if (hand == null)
            return;

        var kb = UnityEngine.InputSystem.Keyboard.current;
        if (kb == null)
            return;
        // Keys 1 to 3 on the digit row or numpad map to indexes 0 to 2; if several are pressed on
        // the same frame, the lowest wins.
        int pick = kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame ? 0
            : kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame ? 1
            : kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame ? 2 : -1;
        if (pick < 0)
            return;

        string name = PlayerAvatar.instance.playerName ?? "Un fantôme";
        // ReceiverGroup.All includes the sender, so the ghost's own client also shows the toast
        // and runs Apply.
        PhotonNetwork.RaiseEvent(EvCard, new object[] { (int)hand[pick], name },
                                 new RaiseEventOptions { Receivers = ReceiverGroup.All },
                                 SendOptions.SendReliable);
        hand = null;
        // After a pick, the next hand waits for the cooldown.
        readyAt = Time.time + Plugin.GhostCooldown.Value;
    }

    /// <summary>1 carte positive + 1 négative + 1 au hasard, mélangées.</summary>
    static Card[] Draw()
    {
        // Each side is shuffled with a random sort key, so index 0 and index 1 are different
        // cards. The third slot takes the second card of whichever side a coin flip chooses, which
        // always gives two cards of one kind and one of the other, with no repeats.
        var good = Info.Where(k => k.Value.Good).Select(k => k.Key).OrderBy(_ => UnityEngine.Random.value).ToList();
        var bad = Info.Where(k => !k.Value.Good).Select(k => k.Key).OrderBy(_ => UnityEngine.Random.value).ToList();
        return new List<Card> { good[0], bad[0], UnityEngine.Random.value < 0.5f ? good[1] : bad[1] }
            .OrderBy(_ => UnityEngine.Random.value).ToArray();
    }

    void OnEvent(EventData ev)
    {
        if (ev.Code != EvCard)
            return;
        // Malformed payloads are ignored, and ids outside the enum fail the lookup below.
        if (ev.CustomData is not object[] d || d.Length < 2 || d[0] is not int cardId)
            return;
        Card card = (Card)cardId;
        if (!Info.TryGetValue(card, out var info))
            return;
        string from = d[1] as string ?? "Un fantôme";
        // The toast is queued before Apply, so it still shows for 6 seconds even if the effect
        // throws.
        toasts.Add((from + " (fantôme) a lancé : " + info.Name + "  —  " + info.Desc, Time.time + 6f));

        try
        {
            Apply(card);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Carte fantôme : " + e.Message);
        }
    }

    /// <summary>
    /// Apply runs on every client. The heal, energy, gravity, tumble and gust effects act only on
    /// the local player, and only if alive, so each living client applies them to itself. Reveals
    /// and resizes run only on the master client.
    /// </summary>
    static void Apply(Card card)
    {
        PlayerAvatar me = PlayerAvatar.instance;
        bool alive = me != null && !me.isDisabled;
        PlayerController player = PlayerController.instance;
        switch (card)
        {
            case Card.Soin:
                if (alive) me.playerHealth.Heal(30, true);
                break;
            case Card.Souffle:
                if (alive && player != null) player.EnergyCurrent = player.EnergyStart;
                break;
            case Card.Lune:
                if (alive && player != null) { player.AntiGravity(10f); player.ForceImpulse(Vector3.up * 3f); }
                break;
            case Card.CrochePatte:
                if (alive && me.tumble != null) { me.tumble.TumbleRequest(true, false); me.tumble.TumbleOverrideTime(2.5f); }
                break;
            case Card.Bourrasque:
                if (alive && player != null)
                {
                    // The vertical part is zeroed and the rest normalized, giving a random
                    // horizontal push of 9 plus 5 upward.
                    Vector3 r = UnityEngine.Random.insideUnitSphere;
                    r.y = 0f;
                    player.ForceImpulse(r.normalized * 9f + Vector3.up * 5f);
                }
                break;
            case Card.Oeil:
                // Up to three random unscanned valuables are revealed; fewer if fewer remain.
                if (SemiFunc.IsMasterClientOrSingleplayer() && ValuableDirector.instance != null)
                    foreach (var val in ValuableDirector.instance.valuableList
                                 .Where(v => v != null && !v.discovered).OrderBy(_ => UnityEngine.Random.value).Take(3))
                        val.Discover(ValuableDiscoverGraphic.State.Discover);
                break;
            case Card.Mini:
                ScaleLiving(0.45f, 20f);
                break;
            case Card.Geant:
                ScaleLiving(1.6f, 15f);
                break;
        }
    }

    /// <summary>Retaille tous les joueurs vivants (taille absolue, via ScalerCore).</summary>
    static void ScaleLiving(float factor, float duration)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || GameDirector.instance == null)
            return;
        // Size syncing stays paused one second past the effect: a Mini card at time 100 pauses it
        // until 121.
        PlayerSizeSync.PauseUntil = Time.time + duration + 1f;
        foreach (PlayerAvatar a in GameDirector.instance.PlayerList)
        {
            if (a == null || a.isDisabled) continue;
            // The Growth preset is used above 1 and Default otherwise, then the factor, duration
            // and shake are overridden.
            var o = factor > 1f ? ScalerCore.ScaleOptions.Growth : ScalerCore.ScaleOptions.Default;
            o.Factor = factor;
            o.Duration = duration;
            o.SuppressCameraShake = true;
            ScalerCore.ScaleManager.ForceApply(a.gameObject, o);
        }
    }

    void OnGUI()
    {
        // Styles are built on the first OnGUI call, since GUI.skin is only usable inside OnGUI,
        // and then reused.
        if (box == null)
        {
            box = new GUIStyle(GUI.skin.box);
            var bg = new Texture2D(1, 1);
            bg.SetPixel(0, 0, new Color(0.05f, 0f, 0.12f, 0.8f));
            bg.Apply();
            box.normal.background = bg;
            title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            title.normal.textColor = new Color(0.75f, 0.7f, 1f);
            line = new GUIStyle(GUI.skin.label) { fontSize = 17, richText = true };
            line.normal.textColor = Color.white;
            toastStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            toastStyle.normal.textColor = new Color(0.8f, 0.75f, 1f);
        }

        // Expired toasts are removed every GUI pass; the rest stack 28 pixels apart from 12
        // percent down the screen.
        toasts.RemoveAll(t => Time.time > t.Until);
        for (int i = 0; i < toasts.Count; i++)
            GUI.Label(new Rect(0f, Screen.height * 0.12f + i * 28, Screen.width, 28f), toasts[i].Text, toastStyle);

        // Toasts appear for everyone, but the card panel is drawn only for ghosts.
        if (!IsGhost)
            return;
        // The panel is 150 pixels tall with a hand and 50 while waiting, anchored 20 pixels from
        // the right and 140 from the bottom.
        float w = 520f, h = hand != null ? 150 : 50;
        Rect rect = new(Screen.width - w - 20f, Screen.height - h - 140f, w, h);
        GUI.Box(rect, GUIContent.none, box);
        GUILayout.BeginArea(new Rect(rect.x + 12f, rect.y + 8f, rect.width - 24f, rect.height - 16f));
        if (hand == null)
        {
            // Seconds are rounded up and floored at zero, so 2.3 seconds left shows 3.
            GUILayout.Label($"Fantôme : nouvelles cartes dans {Mathf.Max(0, Mathf.CeilToInt(readyAt - Time.time))} s", title);
        }
        else
        {
            GUILayout.Label("Fantôme : choisis une carte !", title);
            for (int k = 0; k < hand.Length; k++)
            {
                var (n, desc, good) = Info[hand[k]];
                string colorTag = good ? "#7CFC7C" : "#FF9060";
                GUILayout.Label($"<b>[{k + 1}]</b> <color={colorTag}>{n}</color>  <size=14>{desc}</size>", line);
            }
        }
        GUILayout.EndArea();
    }
}

/// <summary>Affiche, quand la carte est ouverte, le compte des objets de
/// valeur que les joueurs n'ont pas encore scannés.</summary>
public class MapCounter : MonoBehaviour
{
    /// <summary>
    /// The next allowed recount time, spacing recounts 0.5 seconds apart.
    /// </summary>
    float nextCount;
    int hidden;
    int total;

    static bool MapOpen => Map.Instance != null && Map.Instance.Active && SemiFunc.RunIsLevel();

    void Update()
    {
        // While the map is closed the counts are not refreshed; OnGUI hides them in that case
        // anyway.
        if (!Plugin.MapCounterEnabled.Value || !MapOpen || Time.time < nextCount)
            return;
        nextCount = Time.time + 0.5f;

        // Counts are reset before the director check, so a missing director leaves total at 0 and
        // hides the label.
        hidden = total = 0;
        ValuableDirector director = ValuableDirector.instance;
        if (director == null)
            return;
        foreach (ValuableObject v in director.valuableList)
        {
            if (v == null) continue;
            total++;
            if (!v.discovered) hidden++;
        }
    }

    GUIStyle style;

    void OnGUI()
    {
        if (!Plugin.MapCounterEnabled.Value || !MapOpen || total == 0)
            return;
        if (style == null)
        {
            style = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperCenter, richText = true };
            style.normal.textColor = Color.white;
        }

        string coul = hidden == 0 ? "#7CFC7C" : "#FFD24A";
        // Plural endings follow hidden: 3 hidden out of 12 reads "3 objets pas encore scannés /
        // 12", and 1 hidden uses the singular.
        string text = hidden == 0
            ? $"<color={coul}>Tous les objets ont été trouvés ! ({total})</color>"
            : $"<color={coul}>{hidden}</color> objet{(hidden > 1 ? "s" : "")} pas encore scanné{(hidden > 1 ? "s" : "")} / {total}";

        // Ombre sous le texte pour rester lisible.
        Rect rect = new(0f, 18f, Screen.width, 40f);
        // The shadow copies the style and draws the text with tags stripped, so the colour tags
        // cannot override its black.
        GUIStyle shadow = new(style);
        shadow.normal.textColor = Color.black;
        GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height),
                  System.Text.RegularExpressions.Regex.Replace(text, "<.*?>", ""), shadow);
        GUI.Label(rect, text, style);
    }
}

/// <summary>Taille des joueurs : chacun annonce sa taille via une propriété
/// Photon, l'hôte applique le facteur sur chaque avatar via ScalerCore.</summary>
public class PlayerSizeSync : MonoBehaviour
{
    /// <summary>
    /// This key is shared by PublishLocal, which writes the property, and Wanted, which reads it.
    /// </summary>
    const string Key = "trio.size";

    /// <summary>
    /// The factor the host last applied to each avatar; an avatar with no entry counts as normal
    /// size.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<PlayerAvatar, float> applied = new();
    float nextTick;
    /// <summary>
    /// -1 forces the first publish and is reset outside a room, so the size is sent again after
    /// joining.
    /// </summary>
    float published = -1f;

    /// <summary>Repos après une distorsion collective (fantôme) : les joueurs
    /// gardent leur retaille pendant l'effet, puis la taille voulue repart.</summary>
    internal static float PauseUntil;

    void Update()
    {
        if (Time.time < nextTick)
            return;
        // Publishing and applying both run at most once per second.
        nextTick = Time.time + 1f;
        PublishLocal();
        if (SemiFunc.IsMasterClientOrSingleplayer())
            HostApply();
    }

    void PublishLocal()
    {
        if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom)
        {
            published = -1f;
            return;
        }
        float target = Plugin.PlayerSize.Value;
        // The property is only sent when the configured size changes.
        if (Mathf.Approximately(target, published))
            return;
        var me = PhotonNetwork.LocalPlayer;
        var props = new ExitGames.Client.Photon.Hashtable { { Key, target } };
        me.SetCustomProperties(props);
        published = target;
    }

    /// <summary>
    /// Singleplayer uses the local setting directly. In multiplayer the owner's property is clamped
    /// to 0.5–1.5, so a published 2.0 becomes 1.5; a missing or non-float value means 1.
    /// </summary>
    static float Wanted(PlayerAvatar avatar)
    {
        if (!SemiFunc.IsMultiplayer())
            return Plugin.PlayerSize.Value;
        var owner = avatar.photonView != null ? avatar.photonView.Owner : null;
        if (owner != null && owner.CustomProperties.TryGetValue(Key, out object v) && v is float f)
            return Mathf.Clamp(f, 0.5f, 1.5f);
        return 1f;
    }

    void HostApply()
    {
        GameDirector director = GameDirector.instance;
        // Sizes are applied only during the main state of a non-menu level.
        if (director == null || SemiFunc.MenuLevel() || director.currentState != GameDirector.gameState.Main)
            return;
        // While paused nothing is applied, and the recorded factors are kept.
        if (!Plugin.PlayerSizeAllowed.Value || Time.time < PauseUntil)
            return;
        foreach (PlayerAvatar avatar in director.PlayerList)
        {
            if (avatar == null || avatar.isDisabled) continue;
            float wanted = Wanted(avatar);
            bool scaled = ScalerCore.ScaleManager.IsScaled(avatar.gameObject);
            // If ScalerCore reports the avatar unscaled, the recorded factor is treated as 1 so
            // the wanted size is applied again.
            float cur = applied.TryGetValue(avatar, out float a) ? a : 1f;
            if (!scaled) cur = 1f;
            // A wanted size within 0.02 of 1 means normal; the scale is restored only if this
            // class applied it and it is still active.
            if (Mathf.Abs(wanted - 1f) < 0.02f)
            {
                if (scaled && applied.ContainsKey(avatar))
                {
                    ScalerCore.ScaleManager.ForceRestore(avatar.gameObject);
                    applied.Remove(avatar);
                }
                continue;
            }
            // Small differences are skipped: with 1.2 applied and 1.21 wanted, nothing is
            // reapplied.
            if (Mathf.Abs(wanted - cur) < 0.02f)
                continue;
            var o = wanted > 1f ? ScalerCore.ScaleOptions.Growth : ScalerCore.ScaleOptions.Default;
            o.Factor = wanted;
            o.Duration = 0f;     // actif jusqu'à nouvel avis
            o.IgnoreBonkExpand = true;
            o.SuppressImpactFlash = true;
            o.SuppressCameraShake = true;
            // Speed moves 40 percent from 1 toward the preset value; a preset of 2.0 would give
            // 1.4.
            o.SpeedFactor = Mathf.Lerp(1f, o.SpeedFactor, 0.4f);
            o.AllowedTargets = ScalerCore.ScaleTargets.Physical | ScalerCore.ScaleTargets.Tumble
                               | ScalerCore.ScaleTargets.PunchDetection | ScalerCore.ScaleTargets.PunchEffects;
            ScalerCore.ScaleManager.ForceApply(avatar.gameObject, o);
            applied[avatar] = wanted;
        }
        // Nettoie les joueurs partis.
        var gone = new System.Collections.Generic.List<PlayerAvatar>();
        // Destroyed avatars compare equal to null; they are collected first because removing keys
        // while enumerating them throws.
        foreach (PlayerAvatar k in applied.Keys)
            if (k == null) gone.Add(k);
        foreach (PlayerAvatar k in gone)
            applied.Remove(k);
    }
}
