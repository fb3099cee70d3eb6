/*
 * Marks one player, matched by a fixed Steam ID or by name with case ignored, in the game's UI and
 * in the world. IsSpecial is the one test shared by the MonoBehaviour and the three Harmony
 * postfixes. Decorate builds the heart-framed name for the two TextMeshPro patches. Once a second,
 * Update drops effects whose avatar or particle system is gone or no longer matches. It then gives
 * each matching avatar a heart fountain (except the local player) and a ground trail, and turns
 * emission on or off to follow the avatar's visibility. Both particle systems share one lazily
 * built material whose texture is a heart drawn pixel by pixel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrioMod
{
    // Un joueur précis (par SteamId ou par pseudo) s'affiche en rose, avec des ♥ de chaque
    // côté de son pseudo — dans les tags flottants, la liste des joueurs et le chat.
    public class PinkName : MonoBehaviour
    {
        /// <summary>
        /// Shared by the tag and list patches; the chat patch's #FF6BBF is this colour in hex
        /// (0.42×255≈107=0x6B, 0.75×255≈191=0xBF).
        /// </summary>
        internal static readonly Color Pink = new Color(1f, 0.42f, 0.75f);
        internal const string SteamId = "76561190000000001";
        internal const string Pseudo = "Pink_Guest";

        /// <summary>
        /// Effects keyed by avatar: Update adds entries, Clean destroys and removes them, and
        /// Toggle only switches emission, so each avatar has at most one effect of each kind.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, ParticleSystem> hearts = new Dictionary<PlayerAvatar, ParticleSystem>();
        private readonly Dictionary<PlayerAvatar, ParticleSystem> trails = new Dictionary<PlayerAvatar, ParticleSystem>();
        /// <summary>
        /// Game time at which Update next does its work; it starts at 0, so the first frame runs a
        /// scan.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// Built once by HeartMat and shared by every hearts and trail system; static, so it
        /// outlives any single component.
        /// </summary>
        private static Material heartMat;

        internal static bool IsSpecial(PlayerAvatar a)
        {
            // Either match is enough: the Steam ID must be exactly equal, the name only with case
            // ignored. A null avatar never matches, so callers can pass a lookup result straight
            // in.
            return a != null && (a.steamID == SteamId
                || string.Equals(a.playerName, Pseudo, StringComparison.OrdinalIgnoreCase));
        }

        // ♥ devant et derrière le pseudo : le caractère s'il est dans la police, sinon « <3 ».
        internal static string Decorate(TMPro.TMP_Text t, string name)
        {
            // The second HasCharacter argument also searches the font's fallback assets, so the ♥
            // glyph is used whenever any of them has it.
            string heart = t != null && t.font != null && t.font.HasCharacter('♥', true) ? "♥" : "<3";
            return heart + " " + name + " " + heart;
        }

        /// <summary>
        /// Does its scan at most once per second of game time; every other frame returns at once.
        /// </summary>
        private void Update()
        {
            if (Time.time < nextScan)
            {
                return;
            }
            nextScan = Time.time + 1f;
            GameDirector gd = GameDirector.instance;
            // Cleaning runs before the GameDirector check, so stale effects are still removed when
            // there is no director.
            Clean(hearts);
            Clean(trails);
            if (gd == null)
            {
                return;
            }
            foreach (PlayerAvatar a in gd.PlayerList)
            {
                // Avatars without visuals are skipped and retried on the next scan, since both
                // effects are parented to the visuals.
                if (!IsSpecial(a) || a.playerAvatarVisuals == null)
                {
                    continue;
                }
                // The per-avatar try keeps one failing build from stopping the others; a failed
                // build adds no dictionary entry, so it is tried again a second later.
                try
                {
                    // The local player gets only the trail, never the hearts; the ContainsKey
                    // checks mean each effect is built once per avatar.
                    if (!a.isLocal && !hearts.ContainsKey(a))
                    {
                        hearts[a] = BuildHearts(a.playerAvatarVisuals.transform);
                    }
                    if (!trails.ContainsKey(a))
                    {
                        trails[a] = BuildTrail(a.playerAvatarVisuals.transform);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Effets : " + e.Message);
                }
            }
            // Runs on every scan, including effects built earlier, so emission follows the avatar
            // being disabled or hidden.
            Toggle(hearts);
            Toggle(trails);
        }

        private static void Clean(Dictionary<PlayerAvatar, ParticleSystem> d)
        {
            // Removals are collected first because a Dictionary cannot be changed while it is
            // being enumerated.
            List<PlayerAvatar> rm = new List<PlayerAvatar>();
            foreach (KeyValuePair<PlayerAvatar, ParticleSystem> kv in d)
            {
                // Unity's null check treats destroyed avatars or particle objects as null; an
                // avatar that stops matching IsSpecial also loses its effect.
                if (kv.Key == null || kv.Value == null || !IsSpecial(kv.Key))
                {
                    rm.Add(kv.Key);
                }
            }
            foreach (PlayerAvatar a in rm)
            {
                // The particle object may already have been destroyed along with its parent
                // visuals; only a live one is destroyed here.
                if (d[a] != null)
                {
                    UnityEngine.Object.Destroy(d[a].gameObject);
                }
                d.Remove(a);
            }
        }

        private static void Toggle(Dictionary<PlayerAvatar, ParticleSystem> d)
        {
            foreach (KeyValuePair<PlayerAvatar, ParticleSystem> kv in d)
            {
                // Only emission is switched, so particles already emitted live out their lifetime
                // instead of vanishing.
                bool show = !kv.Key.isDisabled
                    && kv.Key.playerAvatarVisuals != null
                    && kv.Key.playerAvatarVisuals.gameObject.activeInHierarchy;
                var em = kv.Value.emission;
                em.enabled = show;
            }
        }

        // Cœurs qui montent doucement.
        private static ParticleSystem BuildHearts(Transform follow)
        {
            GameObject go = new GameObject("TrioMod Cœurs");
            // Parented without keeping the world position, so the emitter rides 1.9 units above
            // the visuals' origin.
            go.transform.SetParent(follow, false);
            go.transform.localPosition = new Vector3(0f, 1.9f, 0f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared first, then configured, and only started by
            // Play at the end with the final settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            // World simulation space leaves hearts where they spawned, so they fall behind a
            // moving player instead of travelling with it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.4f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.09f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.35f, 0.65f), new Color(1f, 0.6f, 0.85f));
            main.maxParticles = 40;

            var emission = ps.emission;
            // At 2.2 per second, with lifetimes up to 2.4 s, about five hearts are alive at once,
            // well under the cap of 40.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(2.2f);

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.25f;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);
            // With a start speed of 0, this drift is the only motion: 0.25–0.45 units/s over
            // 1.6–2.4 s lifts a heart roughly 0.4 to 1.1 units.
            vel.y = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Colour stays white so the start colour alone tints the heart; alpha fades in over
            // the first 15% of life, holds until 60%, then fades to zero.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                        new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Size pops from 40% to 110% in the first fifth of life, settles at 100%, then shrinks
            // to 80% by the end.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.4f), new Keyframe(0.2f, 1.1f),
                new Keyframe(0.35f, 1f), new Keyframe(1f, 0.8f)));

            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Both the hearts and the trail use this heart material, so trail dots are
            // heart-shaped too.
            rend.sharedMaterial = HeartMat();
            ps.Play();
            return ps;
        }

        private static Material HeartMat()
        {
            // Created on first use only; the shader chain tries each name in turn and keeps the
            // first that Shader.Find returns.
            if (heartMat == null)
            {
                heartMat = new Material(Shader.Find("Sprites/Default")
                    ?? Shader.Find("Particles/Standard Unlit")
                    ?? Shader.Find("Unlit/Transparent"))
                {
                    mainTexture = HeartTexture(),
                    color = Color.white,
                };
            }
            return heartMat;
        }

        // Petite trace rose derrière le joueur : un disque en espace
        // monde qui laisse ses pastilles en place (elles s'effacent en 4 s).
        private static ParticleSystem BuildTrail(Transform follow)
        {
            GameObject go = new GameObject("TrioMod Trace");
            go.transform.SetParent(follow, false);
            // Emitted just above the visuals' origin rather than at head height like the hearts.
            go.transform.localPosition = new Vector3(0f, 0.03f, 0f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 4.5f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.2f);
            // Start rotation is in radians, so each dot is turned randomly by up to about ±29°.
            main.startRotation = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.3f, 0.6f), new Color(1f, 0.55f, 0.8f));
            // 2,5 pastilles par mètre sous lui, jamais plus de 120.
            main.maxParticles = 120;

            var emission = ps.emission;
            // With no emission over time, dots appear only while the emitter moves: walking 10
            // units gives 25 dots, standing still gives none, and the cap of 120 is reached after
            // about 48 units within one lifetime.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.rateOverDistance = new ParticleSystem.MinMaxCurve(2.5f);

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.15f;
            // Turning the circle 90° about X lays it flat, so dots spawn in a horizontal disc of
            // radius 0.15.
            shape.rotation = new Vector3(90f, 0f, 0f);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Alpha jumps to 0.9 within 5% of life, holds near 0.8 until 60%, then fades to zero.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.05f),
                        new GradientAlphaKey(0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            // Apparition courte, maintien, repli — pas de disparition brutale.
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.3f), new Keyframe(0.08f, 1.15f),
                new Keyframe(0.15f, 1f), new Keyframe(1f, 0.6f)));

            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            // Horizontal billboards lie flat facing up, so the dots read as marks on the ground.
            rend.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.sharedMaterial = HeartMat();
            ps.Play();
            return ps;
        }

        // ♥ dessiné à la main : une courbe implicite (x² + y² − 1)³ − x²y³ = 0.
        // Les bords sont lissés par 4 sous-échantillons (anti-aliasing) et la
        // teinte claire vient d'un petit reflet rond. Sprites/Default l'utilise
        // tel quel.
        private static Texture2D HeartTexture()
        {
            const int N = 64;
            // 64×64 RGBA with no mipmaps; clamp wrapping keeps the opposite edge from bleeding in
            // when the texture is sampled.
            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float a = 0f;
                    // Each pixel takes 2×2 sub-samples at quarter offsets, and each one inside the
                    // curve adds 0.25, so alpha is 0, 0.25, 0.5, 0.75 or 1.
                    for (int sy = 0; sy < 2; sy++)
                    {
                        for (int sx = 0; sx < 2; sx++)
                        {
                            float px = (x + (sx + 0.5f) / 2f) / N;
                            float py = (y + (sy + 0.5f) / 2f) / N;
                            // Coordinates are centred on (0.5, 0.45) and scaled by 2.6, so x spans
                            // −1.3..1.3 and y about −1.17..1.43.
                            float px2 = (px - 0.5f) * 2.6f, py2 = (py - 0.45f) * 2.6f;
                            float q = px2 * px2 + py2 * py2 - 1f;
                            // A value of zero or below means the sample lies inside the heart.
                            if (q * q * q - px2 * px2 * py2 * py2 * py2 <= 0f)
                            {
                                a += 0.25f;
                            }
                        }
                    }
                    // Petit reflet clair en haut à gauche (luminosité modérée).
                    float hx = x / (float)N - 0.33f, hy = y / (float)N - 0.68f;
                    // g falls linearly from 0.6 at (0.33, 0.68) to 0 at distance 0.1, so shade
                    // runs from 0.82 to 1.0; halfway out, g=0.3 gives 0.91.
                    float g = Mathf.Clamp01(1f - Mathf.Sqrt(hx * hx + hy * hy) / 0.1f) * 0.6f;
                    float shade = 0.82f + 0.18f * g / 0.6f;
                    // RGB holds only grey shading; the particles' start colour supplies the pink.
                    tex.SetPixel(x, y, new Color(shade, shade, shade, a));
                }
            }
            // Apply uploads the SetPixel changes; without it the pixels set above would not be
            // used.
            tex.Apply();
            return tex;
        }
    }

    // Tag 3D au-dessus des Lobos
    [HarmonyLib.HarmonyPatch(typeof(WorldSpaceUIPlayerName), "Update")]
    internal static class PinkNameTagPatch
    {
        /// <summary>
        /// Runs after each game Update, so for the marked player the game's text and colour are
        /// overwritten every frame.
        /// </summary>
        private static void Postfix(WorldSpaceUIPlayerName __instance)
        {
            PlayerAvatar a = __instance.playerAvatar;
            if (a == null || __instance.text == null || !PinkName.IsSpecial(a))
            {
                return;
            }
            string wanted = PinkName.Decorate(__instance.text, a.playerName);
            // Assigns only when the text differs, so it is not rewritten every frame.
            if (__instance.text.text != wanted)
            {
                __instance.text.text = wanted;
            }
            // The game's alpha is kept but boosted by 1.6 and capped at 1 (0.5 becomes 0.8), so
            // the pink tag still fades with the original.
            float al = __instance.text.color.a;
            __instance.text.color = new Color(
                PinkName.Pink.r, PinkName.Pink.g, PinkName.Pink.b, Mathf.Min(1f, al * 1.6f));
        }
    }

    // Ligne dans la liste des joueurs du lobby
    [HarmonyLib.HarmonyPatch(typeof(MenuPlayerListed), "Update")]
    internal static class PinkNameListPatch
    {
        private static void Postfix(MenuPlayerListed __instance)
        {
            PlayerAvatar a = __instance.playerAvatar;
            TMPro.TextMeshProUGUI t = __instance.playerName;
            if (a == null || t == null || !PinkName.IsSpecial(a))
            {
                return;
            }
            string wanted = PinkName.Decorate(t, a.playerName);
            if (t.text != wanted)
            {
                t.text = wanted;
            }
            // La ligne ne garde que l'alpha : on la recolore du rose du tag,
            // assombri selon la luminosité d'origine de la ligne.
            float lum = Mathf.Max(t.color.r, Mathf.Max(t.color.g, t.color.b));
            // InverseLerp maps the brightest channel from 0.2..1 to 0..1; for example, 0.6 gives
            // 0.5, halfway between 55% pink and full pink, and anything at or below 0.2 gives 55%
            // pink.
            Color c = Color.Lerp(PinkName.Pink * 0.55f, PinkName.Pink,
                Mathf.InverseLerp(0.2f, 1f, lum));
            // Multiplying Pink by 0.55 also scaled its alpha, so the row's own alpha is put back.
            c.a = t.color.a;
            t.color = c;
        }
    }

    // Chat du camion : le pseudo en rose et les ♥ autour
    [HarmonyLib.HarmonyPatch(typeof(TruckScreenText), "ChatMessageSend")]
    internal static class PinkNameTruckChatPatch
    {
        private static void Postfix(TruckScreenText __instance, string playerName)
        {
            // The player is looked up by name; a null result fails IsSpecial, so unknown names
            // keep the game's nickname.
            if (!PinkName.IsSpecial(SemiFunc.PlayerGetFromName(playerName)))
            {
                return;
            }
            // Unlike Decorate, this writes the ♥ without checking that the font has it.
            __instance.currentNickname =
                "\n\n<color=#FF6BBF><b>♥ " + playerName + " ♥:</b></color>\n";
        }
    }
}
