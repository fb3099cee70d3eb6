/*
 * Makes player size cost or grant movement speed and grab strength. Each frame it renews a short
 * speed override on the local player, and once per second it rescales every player's grab and
 * throw strength on this client. Both read the size from PlayerSizeSync.Wanted. The per-grabber
 * dictionary lets it swap multipliers without knowing the base strengths.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrioMod
{
    // La taille du joueur a maintenant des inconvénients :
    // petit = rapide mais faible, grand = fort mais lent (arrondi pour l'équilibre).
    // - Vitesse : petit x1.6 max, grand x0.75 max (exposant 0.7)
    // - Force (grabStrength & throwStrength) : petit jusqu'à x0.45, grand jusqu'à x1.6 (exposant 1.2)
    // Vitesse appliquée via OverrideSpeed (multiplicateur propre à chacun, timer 0.25s, re-posé chaque
    // frame sauf si un autre override est déjà en cours).
    // Force appliquée directement sur PhysGrabber.grabStrength/throwStrength de chaque joueur.
    public class SizeStats : MonoBehaviour
    {
        /// <summary>
        /// The multiplier currently baked into each grabber's strength; dividing it out restores
        /// the base before the new multiplier is applied.
        /// </summary>
        private readonly Dictionary<PhysGrabber, float> strengthMult = new Dictionary<PhysGrabber, float>();
        /// <summary>
        /// The last speed multiplier this component applied, used to recognise its own running
        /// override.
        /// </summary>
        private float lastSpeedMult = 1f;
        private float nextTick;

        internal static float SpeedMult(float size)
        {
            // 0.5 -> ~1.62, 0.7 -> ~1.28, 1.0 -> 1.0, 1.5 -> ~0.75
            return Mathf.Pow(size, -0.7f);
        }

        internal static float StrengthMult(float size)
        {
            // 0.5 -> ~0.44, 0.7 -> ~0.65, 1.0 -> 1.0, 1.5 -> ~1.63
            return Mathf.Pow(size, 1.2f);
        }

        private void Update()
        {
            if (!Plugin.SizeStatsEnabled.Value)
            {
                return;
            }
            if (GameDirector.instance == null || SemiFunc.MenuLevel())
            {
                return; // rien à appliquer hors niveau
            }

            var pc = PlayerController.instance;
            if (pc != null && PlayerAvatar.instance != null)
            {
                float desiredSpeedMult = SpeedMult(PlayerSizeSync.Wanted(PlayerAvatar.instance));
                // Proceeds when no override is running, or when the running one carries
                // lastSpeedMult and so is ours. Example: size 0.5 gives 0.5^-0.7 ≈ 1.62, so a 0.25
                // s override at 1.62 is renewed every frame. At size 1.0 nothing is set, and the
                // last override lapses within 0.25 s.
                if (!(pc.overrideSpeedTimer > 0f && !Mathf.Approximately(pc.overrideSpeedMultiplier, lastSpeedMult)))
                {
                    // on ne remplace pas un override posé par autre chose
                    if (Mathf.Abs(desiredSpeedMult - 1f) > 0.02f)
                    {
                        pc.OverrideSpeed(desiredSpeedMult, 0.25f, -1f);
                        lastSpeedMult = desiredSpeedMult;
                    }
                }
            }

            // Force : 1 seule fois par seconde (plusieurs joueurs possibles)
            if (Time.time < nextTick)
            {
                return;
            }
            nextTick = Time.time + 1f;
            foreach (var p in GameDirector.instance.PlayerList)
            {
                if (p == null || p.physGrabber == null)
                {
                    continue;
                }
                var grabber = p.physGrabber;
                float desired = StrengthMult(PlayerSizeSync.Wanted(p));
                if (!strengthMult.TryGetValue(grabber, out float applied))
                {
                    applied = 1f;
                }
                // Example: with a base grabStrength of 1, size 0.5 gives 0.5^1.2 ≈ 0.435. A later
                // size of 1.5 gives 0.435 / 0.435 × 1.627 = 1.627. Changes under 0.01 are skipped.
                if (Mathf.Abs(desired - applied) < 0.01f)
                {
                    continue;
                }
                // on remplace le multiplicateur précédent par le nouveau
                grabber.grabStrength = grabber.grabStrength / applied * desired;
                grabber.throwStrength = grabber.throwStrength / applied * desired;
                strengthMult[grabber] = desired;
            }
            // nettoyage des objets disparus
            var dead = new List<PhysGrabber>();
            // Unity's null check is true for destroyed grabbers, so their entries are collected
            // here and removed afterward, because a Dictionary cannot be modified while it is
            // being enumerated.
            foreach (var kv in strengthMult)
            {
                if (kv.Key == null)
                {
                    dead.Add(kv.Key);
                }
            }
            foreach (var d in dead)
            {
                strengthMult.Remove(d);
            }
        }
    }
}
