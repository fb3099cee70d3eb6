/*
 * Lets snow fall outdoors around the local camera. While in the truck lobby or a level, with a
 * camera and the setting on, one world-space particle system is kept above the camera, its
 * emission rate read from the snow amount setting. A ray cast upward from the camera turns the
 * emission off while something stands over it, so the snow stops under roofs. A scene load
 * destroys the system with the scene, and Update builds it again; turning the setting off
 * destroys it.
 */
using UnityEngine;

namespace TrioMod
{
    // Neige de Noël : elle tombe autour du joueur dehors et s'arrête sous les toits.
    public class Snow : MonoBehaviour
    {
        private ParticleSystem snow;
        private float nextRoofCheck;
        private bool underRoof;

        private void Update()
        {
            Camera cam = Camera.main;
            if (!Plugin.SnowEnabled.Value || cam == null || !(SemiFunc.RunIsLobby() || SemiFunc.RunIsLevel()))
            {
                if (snow != null)
                {
                    Destroy(snow.gameObject);
                }
                snow = null;
                return;
            }
            // Unity's null check is true once a scene load has destroyed the old system.
            if (snow == null)
            {
                snow = Build();
            }
            snow.transform.position = cam.transform.position + Vector3.up * 6f;
            // Le toit : un rayon vers le haut depuis la caméra, deux fois par seconde.
            if (Time.time >= nextRoofCheck)
            {
                nextRoofCheck = Time.time + 0.5f;
                underRoof = Physics.RaycastAll(cam.transform.position, Vector3.up, 30f, ~0, QueryTriggerInteraction.Ignore).Length > 0;
            }
            var emission = snow.emission;
            emission.enabled = !underRoof;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(Plugin.SnowAmount.Value);
        }

        // Flocons blancs qui tombent lentement d'une large boîte au-dessus du joueur.
        private static ParticleSystem Build()
        {
            GameObject go = new GameObject("TrioMod Neige");
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            // World simulation space leaves the flakes where they fall while the player walks on.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 7f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white, new Color(0.85f, 0.9f, 1f));
            main.maxParticles = 2000;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(24f, 0.5f, 24f);

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            // About 1.2 units/s down: from 6 units up, a flake reaches the ground in about 5 s.
            vel.y = new ParticleSystem.MinMaxCurve(-1.4f, -1f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);

            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            ps.Play();
            return ps;
        }
    }
}
