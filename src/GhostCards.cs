/*
 * Lets a dead player in a multiplayer level, while someone is still alive, pick one of three
 * random cards, and applies its effect on every client. Update deals a hand, either after a delay
 * once the player becomes a ghost or after a cooldown once a card is played. A number key
 * broadcasts the chosen card to all clients, the sender included. OnEvent on each client queues a
 * shared toast and runs Apply. Each client then affects its own living avatar, except the item
 * reveal and size cards, which only the host runs. OnGUI draws the toasts for everyone and the
 * hand or the countdown for the ghost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace TrioMod
{
    /// <summary>
    /// Mort pas total : un joueur mort choisit une carte parmi trois, piochées au hasard, qui agit tout de suite
    /// sur les joueurs encore en vie (pas d'inventaire).
    /// </summary>
    public class GhostCards : MonoBehaviour
    {
        /// <summary>
        /// The event code used both when sending in Update and when filtering in OnEvent, so both
        /// must stay in step.
        /// </summary>
        private const byte EvCard = 151;

        /// <summary>
        /// Cards cross the network as their int value, so reordering or inserting members changes
        /// which card an older peer applies.
        /// </summary>
        private enum Card { Soin, Souffle, Oeil, Lune, CrochePatte, Mini, Bourrasque, Geant }

        // libellé + texte + aide (vrai = aide, faux = malus)
        private static readonly Dictionary<Card, (string name, string desc, bool help)> Info = new()
        {
            { Card.Soin, ("Soin d'outre-tombe", "+30 PV aux vivants", true) },
            { Card.Souffle, ("Second souffle", "Énergie au max", true) },
            { Card.Oeil, ("Œil du fantôme", "Révèle 3 objets non scannés", true) },
            { Card.Lune, ("Pas lunaire", "Gravité réduite 10 s", true) },
            { Card.CrochePatte, ("Croche-patte", "Les vivants se cassent la figure", false) },
            { Card.Mini, ("Mini-moi", "Les vivants rapetissent 20 s", false) },
            { Card.Bourrasque, ("Bourrasque", "Projette les vivants au hasard", false) },
            { Card.Geant, ("Géant maladroit", "Les vivants grandissent 15 s", false) },
        };

        /// <summary>
        /// The hand is null when no hand is dealt and during cooldown, so Update and OnGUI read
        /// null as "waiting".
        /// </summary>
        private Card[] hand;                 // null = pas de main ; bouton 1 = [0], 2 = [1], 3 = [2]
        private float readyAt = -1f;         // première main : après un petit délai à l'entrée en fantôme
        /// <summary>
        /// Holds the previous frame's IsGhost so that Update can detect the moment the player
        /// becomes a ghost.
        /// </summary>
        private bool wasGhost;
        private readonly List<(string text, float until)> toasts = new();   // confirmations tous joueurs

        private GUIStyle box, title, line, toastStyle;

        private void Awake()
        {
            // Clears all ghost state on every scene load, so a new level starts with no hand, and
            // the first-hand delay fires again.
            SceneManager.sceneLoaded += (_, _) => { hand = null; wasGhost = false; readyAt = -1f; };
        }

        private void OnEnable() => PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        private void OnDisable() => PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;

        private static bool AnyoneAlive()
        {
            GameDirector g = GameDirector.instance;
            // Counts an entry as alive only if it is present and not disabled; an empty or missing
            // list counts as nobody alive.
            return g != null && g.PlayerList.Any(p => p != null && !p.isDisabled);
        }

        /// <summary>
        /// Ghost mode needs the local avatar to be disabled while at least one other player lives,
        /// so it switches off once the whole team is dead.
        /// </summary>
        private static bool IsGhost =>
            Plugin.GhostEnabled.Value && SemiFunc.IsMultiplayer() && SemiFunc.RunIsLevel() &&
            PlayerAvatar.instance != null && PlayerAvatar.instance.isDisabled && AnyoneAlive();

        private void Update()
        {
            bool ghost = IsGhost;
            // Resets readyAt only on the frame the player becomes a ghost: with a delay of 5,
            // dying at 100 s deals the first hand at 105 s.
            if (ghost && !wasGhost) readyAt = Time.time + Plugin.GhostFirstDelay.Value;
            wasGhost = ghost;
            // Leaving ghost mode, such as by revival, drops any unplayed hand.
            if (!ghost) { hand = null; return; }

            if (hand == null && Time.time >= readyAt) hand = Draw();
            if (hand == null) return;

            var kb = Keyboard.current;
            if (kb == null) return;
            // Accepts both the top-row and the numpad digits; if several are pressed in one frame,
            // 1 wins over 2, and 2 over 3.
            int pick = kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame ? 0
                     : kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame ? 1
                     : kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame ? 2 : -1;
            if (pick < 0) return;

            string who = PlayerAvatar.instance.playerName ?? "Un fantôme";
            // ReceiverGroup.All makes the sender receive its own event too, so the local effect
            // and toast also go through OnEvent.
            PhotonNetwork.RaiseEvent(EvCard, new object[] { (int)hand[pick], who },
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
            hand = null;
            // The cooldown starts from the moment of the pick, and OnGUI counts down to this time.
            readyAt = Time.time + Plugin.GhostCooldown.Value;
        }

        // trois cartes garanties : une helpful + une hinder, la troisième au hasard des deux groupes
        private static Card[] Draw()
        {
            // Shuffles each group by sorting on random keys. Draw needs at least two cards per
            // group, and each group has four.
            var help = Info.Where(k => k.Value.help).Select(k => k.Key).OrderBy(_ => UnityEngine.Random.value).ToList();
            var hinder = Info.Where(k => !k.Value.help).Select(k => k.Key).OrderBy(_ => UnityEngine.Random.value).ToList();
            // Takes index 1 of one shuffled group, so the third card is never a copy of the first
            // two.
            var third = UnityEngine.Random.value < 0.5f ? help[1] : hinder[1];
            // The final shuffle keeps the helpful card from always sitting on key 1.
            return new List<Card> { help[0], hinder[0], third }.OrderBy(_ => UnityEngine.Random.value).ToArray();
        }

        // ------------------------------------------------------------------ réception (tous les clients)

        private void OnEvent(EventData ev)
        {
            if (ev.Code != EvCard) return;
            // Drops payloads that are not an object array holding at least an int and a second
            // slot.
            if (!(ev.CustomData is object[] d) || d.Length < 2 || !(d[0] is int id)) return;
            Card card = (Card)id;
            // Any int casts to Card, so this lookup rejects ids that match no defined card.
            if (!Info.TryGetValue(card, out var info)) return;
            // A non-string name gives null, which the interpolation below prints as empty.
            string who = d[1] as string;
            toasts.Add(($"{who} (fantôme) a lancé : {info.name}  —  {info.desc}", Time.time + 6f));
            // Any exception from an effect is logged as a warning rather than escaping the event
            // handler.
            try { Apply(card); }
            catch (Exception x) { Plugin.Log.LogWarning("Carte fantôme : " + x.Message); }
        }

        // chaque carte agit depuis le joueur local, sauf celles que seul l'hôte applique (Œil, Mini, Géant)
        private static void Apply(Card card)
        {
            PlayerAvatar me = PlayerAvatar.instance;
            // Ghosts and missing avatars take no personal effect, so only living players feel
            // cards that act from the local player.
            bool alive = me != null && !me.isDisabled;
            PlayerController c = PlayerController.instance;
            switch (card)
            {
                case Card.Soin:
                    if (alive) me.playerHealth.Heal(30, true);
                    break;

                case Card.Souffle:
                    if (alive && c != null) c.EnergyCurrent = c.EnergyStart;
                    break;

                case Card.Lune:
                    // Adds a small upward push on top of 10 s of anti-gravity.
                    if (alive && c != null) { c.AntiGravity(10f); c.ForceImpulse(Vector3.up * 3f); }
                    break;

                case Card.CrochePatte:
                    if (alive && me.tumble != null) { me.tumble.TumbleRequest(true, false); me.tumble.TumbleOverrideTime(2.5f); }
                    break;

                case Card.Bourrasque:
                    if (alive && c != null)
                    {
                        // Keeps only the horizontal part of a random point: the push is 9 units
                        // sideways plus 5 up. If the point is at zero, only the upward push
                        // remains.
                        Vector3 h = UnityEngine.Random.insideUnitSphere; h.y = 0f;
                        c.ForceImpulse(h.normalized * 9f + Vector3.up * 5f);
                    }
                    break;

                case Card.Oeil:
                    // Only the master client or single player picks the three undiscovered items,
                    // so they are chosen once and not once per client.
                    if (SemiFunc.IsMasterClientOrSingleplayer() && ValuableDirector.instance != null)
                        foreach (var v in ValuableDirector.instance.valuableList.Where(v => v != null && !v.discovered)
                                                                .OrderBy(_ => UnityEngine.Random.value).Take(3))
                            v.Discover(ValuableDiscoverGraphic.State.Discover);
                    break;

                // tailles : l'hôte les applique pour tout le monde
                case Card.Mini: ScaleLiving(0.45f, 20f); break;
                case Card.Geant: ScaleLiving(1.6f, 15f); break;
            }
        }

        private static void ScaleLiving(float factor, float duration)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || GameDirector.instance == null) return;
            // Holds PlayerSizeSync off for the card's length plus 1 s: a Mini played at 50 s
            // pauses it until 71 s.
            PlayerSizeSync.PauseUntil = Time.time + duration + 1f; // le sync du mod n'écrase pas pendant la carte
            foreach (PlayerAvatar a in GameDirector.instance.PlayerList)
            {
                if (a == null || a.isDisabled) continue;
                // Uses the Growth preset only for factors above 1; Mini's 0.45 takes Default.
                var o = factor > 1f ? ScalerCore.ScaleOptions.Growth : ScalerCore.ScaleOptions.Default;
                o.Factor = factor;
                o.Duration = duration;
                o.SuppressCameraShake = true; // pas de secousse de caméra pour un effet de carte
                ScalerCore.ScaleManager.ForceApply(a.gameObject, o);
            }
        }

        // ------------------------------------------------------------------ affichage

        private void OnGUI()
        {
            // Builds the styles lazily here because GUI.skin is only available inside OnGUI.
            if (box == null)
            {
                box = new GUIStyle(GUI.skin.box);
                var tex = new Texture2D(1, 1); tex.SetPixel(0, 0, new Color(0.05f, 0f, 0.12f, 0.8f)); tex.Apply();
                box.normal.background = tex;
                title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                title.normal.textColor = new Color(0.75f, 0.7f, 1f);
                line = new GUIStyle(GUI.skin.label) { fontSize = 17, richText = true };
                line.normal.textColor = Color.white;
                toastStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold,
                                                            alignment = TextAnchor.MiddleCenter };
                toastStyle.normal.textColor = new Color(0.8f, 0.75f, 1f);
            }

            // Expired toasts are pruned on every GUI pass, and the rest stack in 28 px rows from
            // 12% down the screen.
            toasts.RemoveAll(t => Time.time > t.until);
            for (int i = 0; i < toasts.Count; i++)
                GUI.Label(new Rect(0, Screen.height * 0.12f + i * 28, Screen.width, 28), toasts[i].text, toastStyle);

            // Toasts show for every player, but the card panel only shows for the ghost.
            if (!IsGhost) return;
            // The panel is 150 px tall with a hand and 50 px for the countdown, anchored 20 px
            // from the right and 140 px above the bottom.
            float w = 520, h = hand != null ? 150 : 50;
            var r = new Rect(Screen.width - w - 20, Screen.height - h - 140, w, h);
            GUI.Box(r, GUIContent.none, box);
            GUILayout.BeginArea(new Rect(r.x + 12, r.y + 8, r.width - 24, r.height - 16));
            if (hand == null)
                GUILayout.Label($"Fantôme : nouvelles cartes dans {Mathf.Max(0, Mathf.CeilToInt(readyAt - Time.time))} s", title);
            else
            {
                GUILayout.Label("Fantôme : choisis une carte !", title);
                for (int i = 0; i < hand.Length; i++)
                {
                    var info = Info[hand[i]];
                    // Helpful cards are shown in green and harmful ones in orange.
                    string col = info.help ? "#7CFC7C" : "#FF9060";
                    GUILayout.Label($"<b>[{i + 1}]</b> <color={col}>{info.name}</color>  <size=14>{info.desc}</size>", line);
                }
            }
            GUILayout.EndArea();
        }
    }
}
