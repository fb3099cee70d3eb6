/*
 * Decorates each cart with a blinking garland, a small tree, a gift and an optional point light,
 * when the XmasCarts setting is on. The Harmony postfix on the cart's Start passes the cart to
 * Decorate. Decorate measures the top of the cart mesh's bounds and builds colored primitives
 * under one child holder. It records the blinking materials and their base colors in two parallel
 * lists on that holder's ChristmasCart. Update then steps the blink every 0.45 seconds and
 * recolors the light, and OnDestroy frees every material MakePart made.
 */
using HarmonyLib;
using UnityEngine;

namespace TrioMod;

/// <summary>
/// Décore chaque chariot d'une petite guirlande de Noël lumineuse.
/// Purement visuel, lumière optionnelle.
/// </summary>
[HarmonyPatch(typeof(PhysGrabCart), "Start")]
internal static class ChristmasCartPatch
{
    /// <summary>
    /// Runs after the cart's own Start has set cartMesh. The try block keeps any decoration
    /// exception from escaping the patched Start; it is logged as a warning instead.
    /// </summary>
    private static void Postfix(PhysGrabCart __instance)
    {
        if (!Plugin.XmasCarts.Value) return;
        try
        {
            ChristmasCart.Decorate(__instance);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Déco de Noël impossible : " + e.Message);
        }
    }
}

public class ChristmasCart : MonoBehaviour
{
    /// <summary>
    /// Cycled in order along the garland. Update also indexes this array by phase to color the
    /// light.
    /// </summary>
    private static readonly Color[] BulbColors =
    {
        new Color(1f, 0.15f, 0.15f),
        new Color(0.2f, 1f, 0.3f),
        new Color(1f, 0.8f, 0.15f),
        new Color(0.25f, 0.5f, 1f)
    };

    /// <summary>
    /// Only assigned when XmasLight was on at decoration time, so Update checks it for null.
    /// </summary>
    private Light glow;
    /// <summary>
    /// Countdown to the next blink step. It starts at zero, so the first Update blinks at once.
    /// </summary>
    private float timer;
    /// <summary>
    /// Blink step counter. It selects which bulbs are dimmed and the light color.
    /// </summary>
    private int phase;

    // Ampoules clignotantes colorées
    private readonly System.Collections.Generic.List<Material> bulbMats = new();
    /// <summary>
    /// Base color for the bulbMats entry at the same index. Both lists must stay the same length,
    /// because Update walks them with one index.
    /// </summary>
    private readonly System.Collections.Generic.List<Color> bulbBase = new();
    // Tous les matériaux créés par MakePart, libérés à la destruction
    private readonly System.Collections.Generic.List<Material> partMats = new();

    internal static void Decorate(PhysGrabCart cart)
    {
        // Inactive children are searched too, so a second call on the same cart adds no second
        // garland.
        if (cart.GetComponentInChildren<ChristmasCart>(true) != null) return;
        var cartMesh = cart.cartMesh;
        if (cartMesh == null) return;
        var mf = cartMesh.GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh == null) return;

        var root = cart.transform;
        var meshT = cartMesh.transform;
        // Maps a point from mesh-local space into the cart root's local space. Parts placed under
        // the holder then land on the mesh even when the mesh is offset, rotated or scaled inside
        // the cart.
        Vector3 L(float x, float y, float z) => root.InverseTransformPoint(meshT.TransformPoint(new Vector3(x, y, z)));

        // Coins du haut du mesh, en repère du chariot
        var b = mf.sharedMesh.bounds;
        // Bounds are in mesh-local space, so top is the highest local y. c0 to c3 walk the top
        // rectangle's corners in order around it.
        float top = b.max.y;
        var c0 = L(b.min.x, top, b.min.z);
        var c1 = L(b.max.x, top, b.min.z);
        var c2 = L(b.max.x, top, b.max.z);
        var c3 = L(b.min.x, top, b.max.z);
        var up = root.InverseTransformDirection(meshT.up).normalized;
        float diag = Vector3.Distance(c0, c2);
        // Bulb size follows the top diagonal, clamped to 0.025–0.07. For example, a diagonal of
        // 1.5 gives 0.045, while 3 would give 0.09 and is capped at 0.07.
        float bulb = Mathf.Clamp(diag * 0.03f, 0.025f, 0.07f);

        var holder = new GameObject("TrioMod Noël");
        // worldPositionStays is false, so the holder coincides with the root. That is what lets
        // root-space positions be used directly as local positions of the parts.
        holder.transform.SetParent(root, false);
        var deco = holder.AddComponent<ChristmasCart>();
        // May be null; MakePart then falls back to the Standard shader.
        var baseMat = cartMesh.sharedMaterial;

        // Guirlande : ampoules le long des quatre bords, légèrement pendantes
        var corners = new[] { c0, c1, c2, c3 };
        int colorIdx = 0;
        for (int side = 0; side < 4; side++)
        {
            var from = corners[side];
            var to = corners[(side + 1) % 4];
            // Roughly one bulb per five bulb widths, with at least three per side. For example, a
            // 1.0 edge with bulb 0.045 gives 1.0 / 0.225 ≈ 4.44, rounded to 4.
            int count = Mathf.Max(3, Mathf.RoundToInt(Vector3.Distance(from, to) / (bulb * 5f)));
            for (int i = 0; i < count; i++)
            {
                // t stops at (count-1)/count, so each corner gets one bulb as the start of its own
                // side and none as the end of the previous side.
                float t = (float)i / count;
                // The sine arc is zero at the corners and deepest mid-side, at 1.2 bulb widths.
                // The whole garland is also lifted 0.6 bulb widths.
                float sag = Mathf.Sin(t * Mathf.PI) * bulb * 1.2f;
                var pos = Vector3.Lerp(from, to, t) - up * sag + up * bulb * 0.6f;
                // colorIdx carries across sides, so the color sequence continues around corners
                // instead of restarting.
                var col = BulbColors[colorIdx++ % BulbColors.Length];
                var mat = deco.MakePart(PrimitiveType.Sphere, holder.transform, pos, Vector3.one * bulb, col, baseMat, true);
                deco.bulbMats.Add(mat);
                deco.bulbBase.Add(col);

                // Feuillage entre deux ampoules
                float tm = t + 0.5f / count;
                // The leaf sits half a step after its bulb and uses the same sag formula. After a
                // side's last bulb it falls just short of the next corner.
                var leafPos = Vector3.Lerp(from, to, tm) - up * Mathf.Sin(tm * Mathf.PI) * bulb * 1.2f + up * bulb * 0.6f;
                deco.MakePart(PrimitiveType.Sphere, holder.transform, leafPos, Vector3.one * bulb * 0.55f, new Color(0.05f, 0.45f, 0.12f), baseMat, false);
            }
        }

        // Petit sapin dans un coin
        var treeBase = c3 + up * bulb;
        // Tree height is 12% of the diagonal, clamped to 0.12–0.3.
        float treeH = Mathf.Clamp(diag * 0.12f, 0.12f, 0.3f);
        deco.MakePart(PrimitiveType.Cylinder, holder.transform, treeBase + up * treeH * 0.1f,
            new Vector3(treeH * 0.15f, treeH * 0.1f, treeH * 0.15f), new Color(0.35f, 0.2f, 0.08f), baseMat, false);
        for (int layer = 0; layer < 3; layer++)
        {
            // The three layers shrink and rise: widths of 0.85, 0.63 and 0.41 treeH, centered 0.3,
            // 0.6 and 0.9 treeH above treeBase.
            float w = treeH * (0.85f - layer * 0.22f);
            var pos = treeBase + up * (treeH * 0.3f + layer * treeH * 0.3f);
            deco.MakePart(PrimitiveType.Sphere, holder.transform, pos, new Vector3(w, w * 0.7f, w), new Color(0.05f, 0.5f, 0.15f), baseMat, false);
        }
        // The star is emissive and is added to the bulb lists, so it blinks with the garland.
        var starMat = deco.MakePart(PrimitiveType.Cube, holder.transform, treeBase + up * treeH * 1.15f,
            Vector3.one * treeH * 0.18f, new Color(1f, 0.85f, 0.2f), baseMat, true);
        deco.bulbMats.Add(starMat);
        deco.bulbBase.Add(new Color(1f, 0.85f, 0.2f));

        // Cadeau dans un autre coin
        var giftPos = c1 + up * bulb * 1.5f;
        deco.MakePart(PrimitiveType.Cube, holder.transform, giftPos, new Vector3(bulb * 3f, bulb * 1.2f, bulb * 1.2f),
            new Color(0.85f, 0.05f, 0.1f), baseMat, false, 45f);
        // The bow is emissive but not added to bulbMats, so Update leaves it at emission 1.6.
        deco.MakePart(PrimitiveType.Sphere, holder.transform, giftPos, Vector3.one * bulb * 1.3f,
            new Color(1f, 0.85f, 0.2f), baseMat, true);

        if (Plugin.XmasLight.Value)
        {
            var lightGo = new GameObject("Lumière");
            lightGo.transform.SetParent(holder.transform, false);
            // Centered over the top diagonal's midpoint, raised by the tree height.
            lightGo.transform.localPosition = (c0 + c2) * 0.5f + up * treeH;
            deco.glow = lightGo.AddComponent<Light>();
            deco.glow.type = LightType.Point;
            deco.glow.range = Mathf.Max(1.5f, diag * 1.2f);
            deco.glow.intensity = 0.8f;
            deco.glow.shadows = LightShadows.None;
        }
    }

    /// <summary>
    /// Builds one untextured, shadowless primitive under parent and returns its own material.
    /// worldSize is divided by the parent's lossy scale so the part's world size matches the
    /// request whatever the cart's scale.
    /// </summary>
    private Material MakePart(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 worldSize,
        Color color, Material baseMat, bool emissive, float rotY = 0f)
    {
        var go = GameObject.CreatePrimitive(type);
        var col = go.GetComponent<Collider>();
        // Removing the collider keeps the decoration out of physics contacts.
        if (col != null) Object.DestroyImmediate(col);
        go.name = "Déco";
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.transform.localRotation = Quaternion.Euler(0f, rotY, 0f);
        var ls = parent.lossyScale;
        // The 0.0001 floor avoids dividing by zero on a zero-scaled axis.
        go.transform.localScale = new Vector3(
            worldSize.x / Mathf.Max(ls.x, 0.0001f),
            worldSize.y / Mathf.Max(ls.y, 0.0001f),
            worldSize.z / Mathf.Max(ls.z, 0.0001f));
        var mr = go.GetComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Each part gets a copy of the cart material, so recoloring it leaves the cart's own
        // material unchanged.
        var mat = baseMat != null ? new Material(baseMat) : new Material(Shader.Find("Standard"));
        mat.mainTexture = null;
        SetColor(mat, color, emissive ? 1.6f : 0f);
        mr.sharedMaterial = mat;
        // Tracked so that OnDestroy can release every runtime-created material.
        partMats.Add(mat);
        return mat;
    }

    /// <summary>
    /// Sets whichever of the _Color or _BaseColor properties the shader has. The emission color is
    /// the color times the factor; the emission keyword is enabled only for a positive factor.
    /// </summary>
    private static void SetColor(Material m, Color color, float emission)
    {
        if (m.HasProperty("_Color")) m.SetColor("_Color", color);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        if (m.HasProperty("_EmissionColor"))
        {
            if (emission > 0f)
            {
                m.EnableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            m.SetColor("_EmissionColor", color * emission);
        }
    }

    // Clignotement : une ampoule sur trois s'éteint à tour de rôle
    private void Update()
    {
        timer -= Time.deltaTime;
        if (timer > 0f) return;
        timer = 0.45f;
        phase++;
        for (int i = 0; i < bulbMats.Count; i++)
        {
            // Bulbs with (i + phase) % 3 == 0 are dimmed. At phase 1 that is bulbs 2, 5 and 8; at
            // phase 2, bulbs 1, 4 and 7. The dimmed set steps back one index per tick.
            bool on = (i + phase) % 3 != 0;
            // Dimmed bulbs drop to 35% color with emission 0.15. Lit bulbs use emission 1.8.
            SetColor(bulbMats[i], bulbBase[i] * (on ? 1f : 0.35f), on ? 1.8f : 0.15f);
        }
        if (glow != null) glow.color = BulbColors[phase % BulbColors.Length];
    }

    private void OnDestroy()
    {
        // These materials were created at runtime and belong to no asset, so they are destroyed
        // with the component.
        foreach (var m in partMats)
            if (m != null) Object.Destroy(m);
    }
}
