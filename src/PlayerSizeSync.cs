/*
 * Makes each player's chosen body size the same on every client. Once a second, every client
 * writes its wanted size to its Photon player properties if it changed. The master client, or the
 * single player, then reads each avatar owner's value through Wanted and scales or restores the
 * avatar through ScalerCore. The applied dictionary records what the host last set. A size is
 * therefore applied once, applied again when the avatar loses its scale, and restored when the
 * wish goes back to 1.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using ScalerCore;

namespace TrioMod
{
    // Taille des joueurs reproduite sur toutes les instances.
    //
    // Modèle : chacun publie sa taille voulue dans ses Custom Properties (les
    // properties d'un joueur parti disparaissent d'elles-mêmes). L'hôte applique
    // pour tous, une fois par seconde :
    //  - une taille différente de 1 passe par ScaleManager.ForceApply ;
    //  - un retour à 1 passe par ScaleManager.ForceRestore.
    public class PlayerSizeSync : MonoBehaviour
    {
        /// <summary>
        /// Property key shared by the writer, PublishLocal, and the reader, Wanted.
        /// </summary>
        private const string Key = "trio.size";
        // Taille de la roulette : -1 = non possédée, retombe sur PlayerSize.
        internal static float WheelSize = -1f;

        private float nextTick;
        /// <summary>
        /// Last value written to the room; −1 forces a write on the next tick spent in a room.
        /// </summary>
        private float published = -1f;
        // Taille appliquée par l'hôte sur chaque avatar (1 = l'hôte ne le touche pas).
        private readonly Dictionary<PlayerAvatar, float> applied = new Dictionary<PlayerAvatar, float>();
        // Anti-yoyo : l'hôte n'applique pas de taille pendant cette pause.
        internal static float PauseUntil;

        internal static float Desired
        {
            // A positive WheelSize takes priority over the configured PlayerSize.
            get { return WheelSize > 0f ? WheelSize : Plugin.PlayerSize.Value; }
        }

        private void Update()
        {
            if (Time.time < nextTick)
            {
                return;
            }
            nextTick = Time.time + 1f;
            PublishLocal();
            // Seul l'hôte applique les tailles.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                HostApply();
            }
        }

        // Ma taille voulue dans mes Custom Properties, publiée dès
        // qu'elle change (réécrite à chaque nouvelle room).
        private void PublishLocal()
        {
            if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom)
            {
                // Resetting outside a room makes the size be written again once a new room is
                // joined.
                published = -1f;
                return;
            }
            float want = Desired;
            // SetCustomProperties is called only when the wish has changed beyond float noise.
            if (Mathf.Approximately(want, published))
            {
                return;
            }
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { Key, want } });
            published = want;
        }

        internal static float Wanted(PlayerAvatar avatar)
        {
            if (!SemiFunc.IsMultiplayer())
            {
                // In single player the local wish is used directly, without clamping.
                return Desired;
            }
            Photon.Realtime.Player owner = avatar.photonView != null ? avatar.photonView.Owner : null;
            // Only a float under the key counts, clamped to 0.5–1.5 (2 becomes 1.5); a missing or
            // differently typed value means normal size.
            if (owner != null && owner.CustomProperties.TryGetValue(Key, out object v) && v is float f)
            {
                return Mathf.Clamp(f, 0.5f, 1.5f);
            }
            return 1f;
        }

        private void HostApply()
        {
            GameDirector gd = GameDirector.instance;
            if (gd == null || SemiFunc.MenuLevel() || gd.currentState != GameDirector.gameState.Main)
            {
                return;
            }
            // Taille désactivée ou en pause : on ne touche à rien.
            if (!Plugin.PlayerSizeAllowed.Value || Time.time < PauseUntil)
            {
                return;
            }
            foreach (PlayerAvatar avatar in gd.PlayerList)
            {
                if (avatar == null || avatar.isDisabled)
                {
                    continue;
                }
                float want = Wanted(avatar);
                bool scaled = ScaleManager.IsScaled(avatar.gameObject);
                // An avatar this host never scaled counts as size 1.
                if (!applied.TryGetValue(avatar, out float cur))
                {
                    cur = 1f;
                }
                // L'avatar n'est plus mis à l'échelle (respawn…) : on repart de 1.
                if (!scaled)
                {
                    cur = 1f;
                }
                // Wishes within 0.02 of 1 mean normal size; the avatar is restored only if it is
                // still scaled and this host scaled it.
                if (Mathf.Abs(want - 1f) < 0.02f)
                {
                    // Retour à la normale : ForceRestore rend à l'avatar sa taille d'origine.
                    if (scaled && applied.ContainsKey(avatar))
                    {
                        ScaleManager.ForceRestore(avatar.gameObject);
                        applied.Remove(avatar);
                    }
                    continue;
                }
                // Already at the wanted size within 0.02: 1.3 is applied once and skipped on later
                // ticks until the avatar loses its scale.
                if (Mathf.Abs(want - cur) < 0.02f)
                {
                    continue;
                }
                ScaleOptions opt = want > 1f ? ScaleOptions.Growth : ScaleOptions.Default;
                opt.Factor = want;
                opt.Duration = 0f;
                // Pas de rebond, de flash ni de secousse de caméra.
                opt.IgnoreBonkExpand = true;
                opt.SuppressImpactFlash = true;
                opt.SuppressCameraShake = true;
                // Le SpeedFactor de l'option est amorti vers 1.
                opt.SpeedFactor = Mathf.Lerp(1f, opt.SpeedFactor, 0.4f);
                opt.AllowedTargets = ScaleTargets.Physical | ScaleTargets.Tumble | ScaleTargets.PunchDetection | ScaleTargets.PunchEffects;
                ScaleManager.ForceApply(avatar.gameObject, opt);
                applied[avatar] = want;
            }
            // Avatars détruits (départ, reconnexion) : on oublie leur suivi.
            List<PlayerAvatar> gone = new List<PlayerAvatar>();
            // Destroyed avatars equal null under Unity's check; they are gathered first because
            // the dictionary cannot change while it is enumerated.
            foreach (PlayerAvatar a in applied.Keys)
            {
                if (a == null)
                {
                    gone.Add(a);
                }
            }
            foreach (PlayerAvatar a in gone)
            {
                applied.Remove(a);
            }
        }
    }
}
