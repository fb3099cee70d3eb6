/*
 * Replaces a failed-level game over with an on-screen vote to continue on a new map or give up. A
 * Harmony prefix on ChangeLevel calls HostIntercept on the host, which opens the vote and
 * broadcasts its duration and remaining continues as Photon events. Clients send their choice to
 * the master client, and the host recounts and broadcasts a tally after each vote. The host
 * resolves the vote once every counted player has voted or the timer expires, broadcasts the
 * outcome, then calls ChangeLevel itself with Bypass set so its prefix lets the call through.
 * ContinuesUsed outlives levels and is reset by a postfix on ResetProgress.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace TrioMod;

/// <summary>
/// Quand toute l'équipe est morte, on ne passe pas directement au Game Over :
/// un vote à l'écran propose de continuer sur une nouvelle carte ou d'abandonner.
/// L'hôte compte les voix et clôt le vote à la fin du temps imparti.
/// </summary>
public class ContinueVote : MonoBehaviour {
    // Codes d'événements réseau (zone 147-150)
    private const byte EvStart = 147, EvCast = 148, EvTally = 149, EvEnd = 150;

    /// <summary>
    /// Set in Awake. The ChangeLevel prefix passes the call through when this is null.
    /// </summary>
    internal static ContinueVote Instance;

    // État local
    private bool active;
    /// <summary>
    /// Expressed in Time.time. Clients compute it from the duration they receive.
    /// </summary>
    private float endTime;
    /// <summary>
    /// Host-only, keyed by actor number. A repeated vote from the same actor overwrites its entry,
    /// so each player counts once.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, bool> votes = new();
    private int yes, no, total;
    /// <summary>
    /// -1 means unlimited, and the panel then hides the remaining count.
    /// </summary>
    private int continuesLeft = -1;
    /// <summary>
    /// Null until the local player votes. After that, Update ignores the vote keys.
    /// </summary>
    private bool? myVote;

    // Résultat affiché
    private string resultText;
    /// <summary>
    /// The result banner stays up until Time.time passes this.
    /// </summary>
    private float resultUntil;

    // Laisse passer le changement de niveau lancé par le vote
    internal static bool Bypass;
    /// <summary>
    /// Static, so the count survives scene loads.
    /// </summary>
    internal static int ContinuesUsed;
    /// <summary>
    /// Set by HostResolve and cleared only by the next scene load's ResetState. It blocks further
    /// votes and repeated resolution.
    /// </summary>
    private bool resolving;

    // GUI
    private GUIStyle boxStyle, titleStyle, textStyle;

    private void Awake() {
        Instance = this;
        // Each scene load clears the vote state, including resolving, so a later game over can
        // open a new vote. ContinuesUsed is kept.
        SceneManager.sceneLoaded += (_, __) => ResetState();
    }

    private void OnEnable() => PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
    private void OnDisable() => PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;

    private void ResetState() {
        active = false;
        resolving = false;
        myVote = null;
        votes.Clear();
        yes = no = 0;
    }

    private static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();
    private static bool Multi => SemiFunc.IsMultiplayer();

    // HÔTE : interception

    /// <summary>
    /// Appelé par le patch Harmony. Retourne true si le ChangeLevel d'origine
    /// doit être bloqué (le vote prend la main).
    /// </summary>
    internal bool HostIntercept() {
        // While a vote is open or resolving, further failed level changes are swallowed instead of
        // starting a second vote.
        if (resolving || active) return true;

        int max = Plugin.VoteMaxContinues.Value;
        // With a positive limit that is used up, the normal game over goes through. A limit of 0
        // or less means unlimited continues.
        if (max > 0 && ContinuesUsed >= max) return false;

        active = true;
        votes.Clear();
        yes = no = 0;
        total = CountPlayers();
        myVote = null;
        float dur = Plugin.VoteDuration.Value;
        endTime = Time.time + dur;
        // For example, a limit of 3 with 1 used sends 2.
        continuesLeft = max > 0 ? max - ContinuesUsed : -1;

        // Sent to the others only, because the host has already set its own state.
        if (Multi) Raise(EvStart, new object[] { dur, continuesLeft }, ReceiverGroup.Others);
        Plugin.Log.LogInfo("Toute l'équipe est morte : vote lancé.");
        return true;
    }

    private static int CountPlayers() {
        if (!Multi) return 1;
        // At least 1, so the count is never zero even without a room.
        return Mathf.Max(1, PhotonNetwork.CurrentRoom?.PlayerCount ?? 1);
    }

    private void HostReceiveVote(int actor, bool cont) {
        if (!active || resolving) return;
        votes[actor] = cont;

        // Recounted from the dictionary, so an overwritten entry cannot be counted twice.
        yes = 0;
        no = 0;
        foreach (var v in votes.Values) {
            if (v) yes++;
            else no++;
        }
        // Re-read on each vote, so the threshold follows the current room size.
        total = CountPlayers();

        if (Multi) Raise(EvTally, new object[] { yes, no, total }, ReceiverGroup.Others);
        // For example, with 3 players the third vote resolves at once, without waiting for the
        // timer.
        if (votes.Count >= total) HostResolve();
    }

    private void HostResolve() {
        if (resolving) return;
        resolving = true;
        // Ties continue: 1 yes and 1 no gives yes >= no. With no votes at all, the configured
        // default decides.
        bool cont = votes.Count == 0 ? Plugin.VoteDefaultContinue.Value : yes >= no;

        if (Multi) Raise(EvEnd, new object[] { cont }, ReceiverGroup.Others);
        ShowResult(cont);
        active = false;

        RunManager rm = RunManager.instance;
        if (rm == null) return;
        // Bypass lets the ChangeLevel calls below past the prefix. The finally block clears it
        // even if ChangeLevel throws.
        Bypass = true;
        try {
            if (cont) {
                ContinuesUsed++;
                int pct = Plugin.VoteMoneyPenalty.Value;
                if (pct > 0) {
                    int cur = SemiFunc.StatGetRunCurrency();
                    // For example, a 25% penalty on 1000 gives round(1000 × 75 / 100) = 750. A
                    // penalty above 100% is clamped to 0.
                    SemiFunc.StatSetRunCurrency(Mathf.Max(0, Mathf.RoundToInt(cur * (100 - pct) / 100f)));
                }
                rm.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
            } else {
                // Reissues the failed Normal level change that the prefix had blocked.
                rm.ChangeLevel(false, true, RunManager.ChangeLevelType.Normal);
            }
        } finally {
            Bypass = false;
        }
    }

    // Saisie

    private void Update() {
        if (!active) return;

        var kb = Keyboard.current;
        // One vote per player per round. The keyboard may be absent, and then no vote is cast
        // locally.
        if (kb != null && !myVote.HasValue) {
            if (kb[Plugin.VoteKeyYes.Value].wasPressedThisFrame) CastVote(true);
            else if (kb[Plugin.VoteKeyNo.Value].wasPressedThisFrame) CastVote(false);
        }

        // l'hôte ferme le vote au bout du temps imparti
        if (IsHost && Time.time >= endTime) HostResolve();
    }

    private void CastVote(bool cont) {
        myVote = cont;
        if (IsHost) {
            // Singleplayer has no Photon actor, so it uses 0 as its key.
            int actor = Multi ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            HostReceiveVote(actor, cont);
        } else {
            Raise(EvCast, new object[] { cont }, ReceiverGroup.MasterClient);
        }
    }

    private void ShowResult(bool cont) {
        resultText = cont
            ? (Plugin.VoteMoneyPenalty.Value > 0
                ? $"On continue ! (-{Plugin.VoteMoneyPenalty.Value}% d'argent)"
                : "On continue !")
            : "Abandon... Game Over.";
        // The outcome stays on screen for 6 seconds.
        resultUntil = Time.time + 6f;
    }

    // Événements réseau :

    private void OnEvent(EventData ev) {
        // The handler sees every Photon event, so codes outside 147–150 are ignored.
        if (ev.Code < EvStart || ev.Code > EvEnd) return;
        object[] data = ev.CustomData as object[];

        switch (ev.Code) {
            case EvStart: // démarrage : (durée restante, continues restants)
                // The host already opened its own vote in HostIntercept.
                if (IsHost) return;
                active = true;
                myVote = null;
                yes = no = 0;
                total = CountPlayers();
                // The countdown starts when the event arrives, measured against the local clock.
                endTime = Time.time + (float)data[0];
                continuesLeft = (int)data[1];
                break;
            case EvCast: // vote d'un client : (bool continuer)
                // ev.Sender is the client's actor number, so votes are keyed the same way as the
                // host's own.
                if (IsHost) HostReceiveVote(ev.Sender, (bool)data[0]);
                break;
            case EvTally: // tally : (oui, non, total)
                yes = (int)data[0];
                no = (int)data[1];
                total = (int)data[2];
                break;
            case EvEnd: // résolution : (bool continuer)
                // Clients close their vote here; the host closes its own in HostResolve.
                active = false;
                ShowResult((bool)data[0]);
                break;
        }
    }

    private static void Raise(byte code, object[] content, ReceiverGroup group) {
        PhotonNetwork.RaiseEvent(code, content,
            new RaiseEventOptions { Receivers = group },
            SendOptions.SendReliable);
    }

    // Affichage

    private void OnGUI() {
        if (!active && Time.time > resultUntil) return;

        // Styles are created lazily inside OnGUI, because GUI.skin is only usable there.
        if (boxStyle == null) {
            boxStyle = new GUIStyle(GUI.skin.box);
            var tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.75f));
            tex.Apply();
            boxStyle.normal.background = tex;
            titleStyle = new GUIStyle(GUI.skin.label) {
                fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
            };
            titleStyle.normal.textColor = new Color(1f, 0.35f, 0.3f);
            textStyle = new GUIStyle(GUI.skin.label) {
                fontSize = 20, alignment = TextAnchor.MiddleCenter, richText = true
            };
            textStyle.normal.textColor = Color.white;
        }

        float w = 620f;
        // The panel is taller during the vote and shrinks to a banner for the result.
        float h = active ? 200f : 80f;
        var rect = new Rect((Screen.width - w) / 2f, Screen.height * 0.18f, w, h);
        GUI.Box(rect, GUIContent.none, boxStyle);
        GUILayout.BeginArea(new Rect(rect.x + 10, rect.y + 10, rect.width - 20, rect.height - 20));

        if (active) {
            GUILayout.Label("TOUTE L'ÉQUIPE EST MORTE !", titleStyle);
            // For example, 2 gives " (2 restants)", 1 gives " (1 restant)", and -1 shows nothing.
            string left = continuesLeft >= 0
                ? $" ({continuesLeft} restant{(continuesLeft > 1 ? "s" : "")})"
                : string.Empty;
            string keys = $"<b>[{Plugin.VoteKeyYes.Value}]</b> Continuer sur une nouvelle carte{left}     <b>[{Plugin.VoteKeyNo.Value}]</b> Abandonner";
            GUILayout.Label(keys, textStyle);
            GUILayout.Label($"<color=#7CFC7C>Continuer : {yes}</color>     <color=#FF8080>Abandonner : {no}</color>     ({yes + no}/{total})", textStyle);

            string my = !myVote.HasValue ? "Vote maintenant !"
                : myVote.Value ? "Tu as voté : Continuer" : "Tu as voté : Abandonner";
            // Rounded up, so 0.2 s left still reads 1 s. The Max(0, ...) keeps it from going
            // negative after the deadline.
            int secs = Mathf.Max(0, Mathf.CeilToInt(endTime - Time.time));
            GUILayout.Label($"{my}  —  {secs} s", textStyle);
        } else {
            GUILayout.Label(resultText, titleStyle);
        }
        GUILayout.EndArea();
    }
}

/// <summary>
/// Intercepte le Game Over (niveau raté) pour lancer le vote à la place.
/// </summary>
[HarmonyPatch(typeof(RunManager), "ChangeLevel")]
internal static class ChangeLevelPatch {
    /// <summary>
    /// Runs before other prefixes on ChangeLevel.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(bool _completedLevel, bool _levelFailed, RunManager.ChangeLevelType _changeLevelType) {
        if (ContinueVote.Bypass || !Plugin.VoteEnabled.Value) return true;
        // Only a failed, uncompleted Normal level change is intercepted.
        if (!_levelFailed || _completedLevel || _changeLevelType != RunManager.ChangeLevelType.Normal) return true;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;
        if (!SemiFunc.RunIsLevel()) return true;
        if (ContinueVote.Instance == null) return true;
        // Returning false skips the original ChangeLevel when HostIntercept has taken over.
        return !ContinueVote.Instance.HostIntercept();
    }
}

/// <summary>Nouvelle partie : le compteur de continues repart de zéro.</summary>
[HarmonyPatch(typeof(RunManager), "ResetProgress")]
internal static class ResetProgressPatch {
    private static void Postfix() {
        ContinueVote.ContinuesUsed = 0;
    }
}
