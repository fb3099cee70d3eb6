// Stand-in for the ScalerCore mod (ScalerCore): not the real mod; scales an object by a factor and restores it.
using System;
using UnityEngine;

namespace ScalerCore
{
    [Flags]
    public enum ScaleTargets { None = 0, Physical = 1, Tumble = 2, PunchDetection = 4, PunchEffects = 8 }

    public struct ScaleOptions
    {
        public float Factor;
        /// <summary>Seconds before the object goes back to its size; 0 keeps it until restored.</summary>
        public float Duration;
        public float SpeedFactor;
        public bool IgnoreBonkExpand;
        public bool SuppressImpactFlash;
        public bool SuppressCameraShake;
        public ScaleTargets AllowedTargets;

        public static ScaleOptions Default => new ScaleOptions { Factor = 0.5f, Duration = 30f, SpeedFactor = 1f, AllowedTargets = ScaleTargets.Physical | ScaleTargets.Tumble };
        public static ScaleOptions Growth => new ScaleOptions { Factor = 1.5f, Duration = 30f, SpeedFactor = 0.6f, AllowedTargets = ScaleTargets.Physical | ScaleTargets.Tumble };
    }

    public static class ScaleManager
    {
        public static void ForceApply(GameObject target, ScaleOptions options)
        {
            ScaleState state = target.GetComponent<ScaleState>();
            if (state == null)
            {
                state = target.AddComponent<ScaleState>();
                state.original = target.transform.localScale;
            }
            target.transform.localScale = state.original * options.Factor;
            state.until = options.Duration > 0f ? Time.time + options.Duration : float.PositiveInfinity;
        }

        public static void ForceRestore(GameObject target)
        {
            ScaleState state = target.GetComponent<ScaleState>();
            if (state != null) state.Restore();
        }

        public static bool IsScaled(GameObject target) => target != null && target.GetComponent<ScaleState>() != null;
    }

    /// <summary>Sits on a scaled object: keeps its own size and gives it back when the duration runs out.</summary>
    public class ScaleState : MonoBehaviour
    {
        internal Vector3 original;
        internal float until;

        void Update()
        {
            if (Time.time >= until) Restore();
        }

        internal void Restore()
        {
            transform.localScale = original;
            DestroyImmediate(this);
        }
    }
}
