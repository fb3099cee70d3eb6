/*
 * Decorates a cart for Christmas once it has started, building every piece from primitives or
 * generated meshes in the cart's local space. A Harmony postfix on PhysGrabCart.Start calls
 * Decorate. Decorate measures the cart from its wall colliders, or from its rendered mesh when
 * none match, and sizes everything from the shorter horizontal side. It then adds garlands, a
 * tree, a bow and an optional light under one child object carrying a ChristmasCart component.
 * Each bulb's material and base colour go into two parallel lists, which Update dims in a moving
 * pattern every half second.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TrioMod;

/// <summary>
/// Déco de Noël du chariot, 100 % code : guirlandes festonnées le long des côtés, ampoules qui
/// scintillent, sapin orné avec étoile, nœud rouge et lumière optionnelle.
/// S'adapte à la taille du chariot.
/// </summary>
[HarmonyPatch(typeof(PhysGrabCart), "Start")]
internal static class ChristmasCartPatch
{
    /// <summary>
    /// Runs after the cart's own Start; the try/catch turns any decoration failure into a logged
    /// warning instead of an exception escaping the postfix.
    /// </summary>
    static void Postfix(PhysGrabCart __instance)
    {
        if (!Plugin.XmasCarts.Value) return;
        try { ChristmasCart.Decorate(__instance); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Déco de Noël impossible : " + e); }
    }
}

/// <summary>
/// One instance sits on the decoration root of each cart; it owns the bulb materials, the star and
/// the light, and animates them.
/// </summary>
public class ChristmasCart : MonoBehaviour
{
    /// <summary>
    /// Bulbs take these colours in turn through a running index, so neighbouring bulbs differ and
    /// the sequence continues from one side to the next.
    /// </summary>
    static readonly Color[] BulbColors =
    {
        new Color(1f, 0.12f, 0.12f), new Color(0.15f, 1f, 0.3f), new Color(1f, 0.75f, 0.1f),
        new Color(0.2f, 0.45f, 1f), new Color(1f, 0.3f, 0.9f)
    };
    static readonly Color Pine = new Color(0.04f, 0.32f, 0.1f);
    static readonly Color PineDark = new Color(0.02f, 0.22f, 0.07f);
    static readonly Color Gold = new Color(1f, 0.82f, 0.2f);

    /// <summary>
    /// Parallel to bulbBase: entry i in both lists is the same bulb, and Update relies on that
    /// pairing to restore each bulb's own colour.
    /// </summary>
    readonly List<Material> bulbMats = new List<Material>();
    readonly List<Color> bulbBase = new List<Color>();
    /// <summary>Every material Part created, so OnDestroy can free them all.</summary>
    readonly List<Material> partMats = new List<Material>();
    /// <summary>
    /// Static, so each mesh is generated once and shared by every decorated cart.
    /// </summary>
    static Mesh coneMesh, starMesh;

    /// <summary>Boîte englobante du chariot dans son repère local.</summary>
    static bool CartBox(PhysGrabCart cart, out Bounds box)
    {
        // The box is collected in root's local space so its coordinates can be used directly as
        // localPosition under the decoration root.
        Transform root = cart.transform;
        Bounds acc = default;
        bool any = false;
        void Add(Vector3 localPoint)
        {
            // The first point seeds a zero-size box; encapsulating into a default Bounds would
            // wrongly pull the world origin into the result.
            if (!any) { acc = new Bounds(localPoint, Vector3.zero); any = true; return; }
            acc.Encapsulate(localPoint);
        }
        // Murs du chariot : coins des BoxCollider dont le chemin contient « Wall ».
        box = default;
        foreach (BoxCollider bc in root.GetComponentsInChildren<BoxCollider>(true))
        {
            if (!PathHas(bc.transform, root, "Wall")) continue;
            Transform t = bc.transform;
            Vector3 c = bc.center, e = bc.size * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 0..7 visits all eight
                // corners; for example, centre (0,0.5,0), size (1,1,2) and i = 5 give (0.5, 0, 1).
                Vector3 p = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                // Collider-local corner to world through the collider transform, then world to
                // root-local, so nested or rotated walls land correctly.
                Add(root.InverseTransformPoint(t.TransformPoint(p)));
            }
        }
        if (any) { box = acc; return true; }
        // Repli : boîte du mesh rendu (mesh vanilla).
        MeshRenderer r = cart.cartMesh;
        MeshFilter mf = r != null ? r.GetComponent<MeshFilter>() : null;
        // Without walls or a mesh there is nothing to measure, and Decorate then builds nothing.
        if (mf == null || mf.sharedMesh == null) return false;
        Bounds mb = mf.sharedMesh.bounds;
        for (int i = 0; i < 8; i++)
        {
            Vector3 p = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            Add(root.InverseTransformPoint(r.transform.TransformPoint(p)));
        }
        box = acc;
        return true;
    }

    /// <summary>Une partie passe-t-elle par un parent dont le nom contient <paramref name="word"/> ?</summary>
    static bool PathHas(Transform t, Transform root, string word)
    {
        // Checks the part itself and each ancestor, stopping before root, so root's own name never
        // counts.
        for (; t != null && t != root; t = t.parent)
            if (t.name.Contains(word)) return true;
        return false;
    }

    internal static void Decorate(PhysGrabCart cart)
    {
        // The true flag includes inactive children, so a cart that already carries decorations is
        // never decorated twice.
        if (cart.GetComponentInChildren<ChristmasCart>(true) != null) return;
        if (!CartBox(cart, out Bounds b)) return;

        Transform root = cart.transform;
        GameObject deco = new GameObject("TrioMod Noël");
        // With worldPositionStays false the new object sits at root's origin with identity local
        // rotation, matching the frame the box was measured in.
        deco.transform.SetParent(root, false);
        ChristmasCart cc = deco.AddComponent<ChristmasCart>();

        // Matériau de référence : celui du mesh du chariot.
        Material vanilla = cart.cartMesh != null ? cart.cartMesh.sharedMaterial : null;
        // Grandeurs proportionnelles au plus petit côté du chariot.
        float railTop = b.max.y;
        float minSide = Mathf.Min(b.size.x, b.size.z);
        // Base size unit for every ornament: a shorter side of 0.8 gives 0.036, 2.0 would give
        // 0.09 and is capped at 0.05, and 0.3 is raised to 0.018.
        float unit = Mathf.Clamp(minSide * 0.045f, 0.018f, 0.05f);
        float wireR = unit * 0.18f;   // fil de la guirlande
        float outset = unit * 0.9f;   // décalage vers l'extérieur
        float drop = unit * 1.2f;     // hauteur sous le haut des murs

        // Top rim corners in order min/min, max/min, max/max, min/max, so corners[i] and
        // corners[(i+1)%4] are the two ends of side i, the last pair wrapping to the first.
        Vector3[] corners =
        {
            new Vector3(b.min.x, railTop, b.min.z), new Vector3(b.max.x, railTop, b.min.z),
            new Vector3(b.max.x, railTop, b.max.z), new Vector3(b.min.x, railTop, b.max.z)
        };
        Vector3 rimCentre = new Vector3(b.center.x, railTop, b.center.z);
        // Declared outside the side loop so bulb colours continue around the cart rather than
        // restarting on each side.
        int bulbIdx = 0;
        for (int i = 0; i < 4; i++)
        {
            Vector3 C1 = corners[i], C2 = corners[(i + 1) % 4];
            Vector3 q1 = C1 - rimCentre; q1.y = 0f; Vector3 q2 = C2 - rimCentre; q2.y = 0f;
            // Extrémités du côté, poussées vers l'extérieur en diagonale.
            Vector3 A = C1 + new Vector3(Mathf.Sign(q1.x), 0f, Mathf.Sign(q1.z)) * outset;
            // The signs of each corner's offset from the centre push it outward on both axes, so
            // the garland clears the wall at the corners.
            Vector3 C = C2 + new Vector3(Mathf.Sign(q2.x), 0f, Mathf.Sign(q2.z)) * outset;
            float dist = Vector3.Distance(A, C);
            // About one dip every nine units, never fewer than two: a 1.0 side with unit 0.036
            // gives 1.0 / 0.324 ≈ 3.09, so 3 dips.
            int scallops = Mathf.Max(2, Mathf.RoundToInt(dist / (unit * 9f)));
            float sagAmp = unit * 1.6f;
            // Guirlande en festons : |sin| donne les creux entre deux points d'attache.
            Vector3 P(float f) => Vector3.Lerp(A, C, f) + Vector3.down * (drop + sagAmp * Mathf.Abs(Mathf.Sin(f * scallops * Mathf.PI)));

            // Fil vert foncé.
            int nW = scallops * 8;
            // Eight short segments per dip approximate the curve; at f = k/scallops the sine is
            // zero, so those are the attachment points sitting at drop below the rim.
            for (int k = 0; k < nW; k++)
                cc.Segment(deco.transform, P(k / (float)nW), P((k + 1) / (float)nW), wireR, PineDark, vanilla);
            // Ampoules colorées pendues sous le fil.
            int nB = scallops * 3;
            for (int k = 0; k < nB; k++)
            {
                // The half-step offset centres each bulb in its slice; with three bulbs per dip
                // they hang at 1/6, 1/2 and 5/6 of it, the middle one at the lowest point.
                float f = (k + 0.5f) / nB;
                Color col = BulbColors[bulbIdx++ % BulbColors.Length];
                Material bm = cc.Part(PrimitiveType.Sphere, deco.transform,
                    P(f) + Vector3.down * unit * 0.45f,
                    new Vector3(unit * 0.8f, unit * 1.1f, unit * 0.8f),
                    Quaternion.identity, col, vanilla, true);
                cc.bulbMats.Add(bm); cc.bulbBase.Add(col);
            }
            // Pompons dorés aux points d'attache.
            for (int k = 0; k <= scallops; k++)
                cc.Part(PrimitiveType.Sphere, deco.transform, P(k / (float)scallops), Vector3.one * unit * 0.55f, Quaternion.identity, Gold, vanilla, false);
        }

        // Sapin dans un coin, légèrement rentré vers le centre.
        float treeH = Mathf.Clamp(minSide * 0.55f, 0.22f, 0.55f);
        // corners[2] is the max.x/max.z corner; the base is then moved inward by 12% of the tree
        // height toward the rim centre.
        Vector3 treeCorner = corners[2];
        Vector3 inward = rimCentre - treeCorner; inward.y = 0f; inward.Normalize();
        Vector3 treeBase = treeCorner + inward * treeH * 0.12f;
        cc.BuildTree(deco.transform, treeBase, treeH, vanilla);

        // Nœud rouge sur la face la plus large.
        Vector3 bowPos = new Vector3(b.center.x, railTop - drop * 0.5f, b.min.z - outset * 1.2f);
        // By default the bow goes on the min.z face, which spans x; when z is the longer side it
        // moves to the min.x face.
        if (b.size.x < b.size.z)
            bowPos = new Vector3(b.min.x - outset * 1.2f, railTop - drop * 0.5f, b.center.z);
        // Horizontal direction from the centre to the bow, so the bow's local +z points outward
        // and its local x offsets spread the loops along the wall.
        Vector3 facing = bowPos - new Vector3(b.center.x, bowPos.y, b.center.z); facing.Normalize();
        Quaternion bowRot = Quaternion.LookRotation(facing, Vector3.up);
        Color red = new Color(0.8f, 0.03f, 0.08f);
        // Boucles
        cc.Part(PrimitiveType.Sphere, deco.transform, bowPos + bowRot * new Vector3(-unit * 1.3f, 0f, 0f), new Vector3(unit * 2.4f, unit * 1.6f, unit * 0.8f), bowRot * Quaternion.Euler(0f, 0f, 20f), red, vanilla, false);
        cc.Part(PrimitiveType.Sphere, deco.transform, bowPos + bowRot * new Vector3(unit * 1.3f, 0f, 0f), new Vector3(unit * 2.4f, unit * 1.6f, unit * 0.8f), bowRot * Quaternion.Euler(0f, 0f, -20f), red, vanilla, false);
        // Rubans pendants
        cc.Part(PrimitiveType.Cube, deco.transform, bowPos + bowRot * new Vector3(-unit * 0.6f, -unit * 1.6f, 0f), new Vector3(unit * 0.7f, unit * 2.4f, unit * 0.3f), bowRot * Quaternion.Euler(0f, 0f, -15f), red, vanilla, false);
        cc.Part(PrimitiveType.Cube, deco.transform, bowPos + bowRot * new Vector3(unit * 0.6f, -unit * 1.6f, 0f), new Vector3(unit * 0.7f, unit * 2.4f, unit * 0.3f), bowRot * Quaternion.Euler(0f, 0f, 15f), red, vanilla, false);
        // Nœud central doré
        cc.Part(PrimitiveType.Sphere, deco.transform, bowPos, Vector3.one * unit * 0.9f, Quaternion.identity, Gold, vanilla, true);

        // Lumière ponctuelle au-dessus du sapin, colorée au rythme du clignotement.
        if (Plugin.XmasLight.Value)
        {
            GameObject lightGo = new GameObject("Lumière");
            lightGo.transform.SetParent(deco.transform, false);
            lightGo.transform.localPosition = treeBase + Vector3.up * treeH * 0.6f;
            cc.glow = lightGo.AddComponent<Light>();
            cc.glow.type = LightType.Point;
            // A cart whose shorter side is 0.5 gets range 1.2, while 2.0 gives 3.2.
            cc.glow.range = Mathf.Max(1.2f, minSide * 1.6f);
            cc.glow.intensity = 0.7f;
            cc.glow.shadows = LightShadows.None;
        }
    }

    /// <summary>
    /// b is the tree base in cart-local space and h its height; every piece is positioned and sized
    /// as a fraction of h.
    /// </summary>
    void BuildTree(Transform parent, Vector3 b, float h, Material baseMat)
    {
        // Tronc
        Part(PrimitiveType.Cylinder, parent, b + Vector3.up * h * 0.06f, new Vector3(h * 0.1f, h * 0.06f, h * 0.1f), Quaternion.identity, new Color(0.3f, 0.17f, 0.07f), baseMat, false);
        // Unity's cylinder is two units tall, so a y scale of 0.03h spans heights 0 to 0.06h, a
        // wide red foot under the narrower trunk, which spans 0 to 0.12h.
        Part(PrimitiveType.Cylinder, parent, b + Vector3.up * h * 0.03f, new Vector3(h * 0.2f, h * 0.03f, h * 0.2f), Quaternion.identity, new Color(0.7f, 0.05f, 0.08f), baseMat, false);

        // Étages de branches en cônes, du plus large au plus étroit
        float[] sizes = { 0.36f, 0.30f, 0.23f, 0.15f };
        float[] tierBases = { 0.10f, 0.30f, 0.50f, 0.68f };
        float[] tierHeights = { 0.32f, 0.30f, 0.26f, 0.26f };
        // Seeded with the component's instance ID, so bulb jitter and the starting colour are
        // fixed per instance and differ between carts.
        System.Random rnd = new System.Random(GetInstanceID());
        int bulbIdx = rnd.Next(BulbColors.Length);
        for (int t = 0; t < sizes.Length; t++)
        {
            float w = sizes[t] * h, y = tierBases[t] * h;
            float th = tierHeights[t] * h;
            // The cone mesh has base radius 0.5 and height 1, so this scale yields radius w and
            // height th with the base at y; for h = 0.44 the lowest tier has radius ≈ 0.158 and
            // height ≈ 0.141. Each tier turns another 37° to stagger its facets.
            Part(null, parent, b + Vector3.up * y, new Vector3(w * 2, th, w * 2), Quaternion.Euler(0, t * 37f, 0), t % 2 == 0 ? Pine : Pine * 1.15f, baseMat, false);
            // Lower tiers get more bulbs: 7, 6, 5, then 4.
            int count = 4 + (3 - t);
            // Ampoules réparties sur le feuillage
            for (int n = 0; n < count; n++)
            {
                // Evenly spaced angles, each jittered by up to half a step, plus t radians so
                // tiers do not line up.
                float a = (n + (float)rnd.NextDouble() * 0.5f) / count * Mathf.PI * 2f + t;
                float f = 0.12f + (float)rnd.NextDouble() * 0.25f;
                // A cone's radius at fraction f of its height is w(1 − f); the 0.95 factor keeps
                // the bulb just inside that surface.
                float rr = w * (1f - f) * 0.95f;
                Vector3 pos = b + Vector3.up * (y + th * f) + new Vector3(Mathf.Cos(a) * rr, 0, Mathf.Sin(a) * rr);
                Color col = BulbColors[bulbIdx++ % BulbColors.Length];
                Material m = Part(PrimitiveType.Sphere, parent, pos, Vector3.one * h * 0.05f, Quaternion.identity, col, baseMat, true);
                bulbMats.Add(m); bulbBase.Add(col);
            }
        }
        // Spirale dorée tout au long de l'arbre
        int turns = 3;
        System.Func<float, Vector3> spiral = x =>
        {
            // From x = 0 to 1 the spiral climbs from 0.16h to 0.86h while narrowing from radius
            // 0.33h to 0.06h; 60 segments over 3 turns gives 20 per turn.
            float yy = Mathf.Lerp(0.16f, 0.86f, x) * h;
            float rad = Mathf.Lerp(0.33f, 0.06f, x) * h;
            float ang = x * turns * Mathf.PI * 2f;
            return b + new Vector3(Mathf.Cos(ang) * rad, yy, Mathf.Sin(ang) * rad);
        };
        int seg = 60;
        for (int k = 0; k < seg; k++)
            Segment(parent, spiral(k / (float)seg), spiral((k + 1) / (float)seg), h * 0.012f, Gold, baseMat);
        // Étoile dorée dressée au sommet
        Material starMat = Part(null, parent, b + Vector3.up * h * 1.0f, Vector3.one * h * 0.16f, Quaternion.identity, Gold, baseMat, true, StarMesh());
        // Part always returns a new material and has just parented the star last, so the final
        // child is the star.
        star = starMat != null ? parent.GetChild(parent.childCount - 1) : null;
        // The star shares the blink cycle with the bulbs, using Gold as its base colour.
        bulbMats.Add(starMat); bulbBase.Add(Gold);
    }

    Transform star;
    Light glow;
    float timer;
    int phase;

    /// <summary>Brin de guirlande orienté de p0 vers p1 (cylindre le long du segment).</summary>
    Material Segment(Transform parent, Vector3 p0, Vector3 p1, float thickness, Color color, Material baseMat)
    {
        Vector3 d = p1 - p0; float len = d.magnitude;
        // Very short segments are skipped, which also keeps d / len from dividing by zero.
        if (len < 1e-5f) return null;
        // The cylinder's y scale is half its length; the extra 0.3 × thickness makes consecutive
        // segments overlap so the wire shows no gaps at the joints.
        return Part(PrimitiveType.Cylinder, parent, (p0 + p1) * 0.5f, new Vector3(thickness, len * 0.5f + thickness * 0.3f, thickness), Quaternion.FromToRotation(Vector3.up, d / len), color, baseMat, false);
    }

    /// <summary>Place une pièce (primitive, ou mesh personnalisé à défaut un cône) dans le repère du chariot.</summary>
    Material Part(PrimitiveType? type, Transform parent, Vector3 localPos, Vector3 size, Quaternion rot, Color color, Material baseMat, bool emissive, Mesh customMesh = null)
    {
        GameObject g;
        // Primitives come with a collider; removing it at once keeps ornaments out of physics and
        // grabbing, and custom-mesh parts never get one.
        if (type != null) { g = GameObject.CreatePrimitive(type.Value); var col = g.GetComponent<Collider>(); if (col != null) Object.DestroyImmediate(col); }
        else
        {
            g = new GameObject();
            g.AddComponent<MeshFilter>().sharedMesh = customMesh != null ? customMesh : ConeMesh();
            g.AddComponent<MeshRenderer>();
        }
        g.name = "Déco";
        g.transform.SetParent(parent, false);
        g.transform.localPosition = localPos;
        g.transform.localRotation = rot;
        // Taille en unités monde : size divisé par parent.lossyScale, composante par composante.
        Vector3 ls = parent.lossyScale;
        g.transform.localScale = new Vector3(
            size.x / Mathf.Max(ls.x, 0.0001f),
            size.y / Mathf.Max(ls.y, 0.0001f),
            size.z / Mathf.Max(ls.z, 0.0001f));

        MeshRenderer rend = g.GetComponent<MeshRenderer>();
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        // Matériau : clone du matériau du chariot, texture retirée pour garder des couleurs franches.
        Material mat = baseMat != null ? new Material(baseMat) : new Material(Shader.Find("Standard"));
        mat.mainTexture = null;
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", emissive ? 0.8f : 0.25f);
        SetColor(mat, color, emissive ? 1.6f : 0f);
        rend.sharedMaterial = mat;
        partMats.Add(mat);
        return mat;
    }

    /// <summary>Cône facetté, base de rayon 0.5 en y = 0, pointe en y = 1.</summary>
    static Mesh ConeMesh()
    {
        // Built on first use; later calls return the cached mesh.
        if (coneMesh != null) return coneMesh;
        var verts = new List<Vector3>();
        var tris = new List<int>();
        const int seg = 14;
        for (int i = 0; i < seg; i++)
        {
            float a = i * Mathf.PI * 2f / seg, b = (i + 1) * Mathf.PI * 2f / seg;
            Vector3 p1 = new Vector3(Mathf.Cos(a) * 0.5f, 0f, Mathf.Sin(a) * 0.5f);
            Vector3 p2 = new Vector3(Mathf.Cos(b) * 0.5f, 0f, Mathf.Sin(b) * 0.5f);
            // The rim point between two base points is pushed out 8% and down 0.04, giving the
            // tier a scalloped lower edge.
            Vector3 q1 = (p1 + p2) * 0.5f * 1.08f + Vector3.down * 0.04f;
            int i0 = verts.Count;
            // Each facet has its own vertices, so RecalculateNormals gives flat shading; the
            // underside quad lists the same rim points in reverse order to face the other way.
            verts.Add(Vector3.up); verts.Add(p2); verts.Add(q1); verts.Add(p1);
            tris.AddRange(new[] { i0, i0 + 1, i0 + 2, i0, i0 + 2, i0 + 3 });
            int i1 = verts.Count;
            verts.Add(Vector3.zero); verts.Add(p1); verts.Add(q1); verts.Add(p2);
            tris.AddRange(new[] { i1, i1 + 1, i1 + 2, i1, i1 + 2, i1 + 3 });
        }
        coneMesh = new Mesh { name = "TrioCone" };
        coneMesh.SetVertices(verts); coneMesh.SetTriangles(tris, 0);
        coneMesh.RecalculateNormals(); coneMesh.RecalculateBounds();
        return coneMesh;
    }

    static Mesh StarMesh()
    {
        // Étoile à 5 branches (10 points) dans le plan XY, très plate en Z.
        Vector3 Pt(int k)
        {
            // Starting at the top, each step turns 36°, alternating outer radius 0.5 and inner
            // radius 0.21; Pt(10) coincides with Pt(0), closing the outline.
            float ang = Mathf.PI / 2f + k * Mathf.PI / 5f;
            float rr = k % 2 == 0 ? 0.5f : 0.21f;
            return new Vector3(Mathf.Cos(ang) * rr, Mathf.Sin(ang) * rr, 0f);
        }
        if (starMesh != null) return starMesh;
        var verts = new List<Vector3>();
        var tris = new List<int>();
        for (int i = 0; i < 10; i++)
        {
            // The centre rises to z = −0.12 on one side and +0.12 on the other, so each point is a
            // thin double pyramid with its outline at z = 0.
            Vector3 a = Pt(i), b = Pt(i + 1), c = new Vector3(0, 0, -0.12f), dBack = new Vector3(0, 0, 0.12f);
            int i0 = verts.Count;
            verts.Add(c); verts.Add(a); verts.Add(b);                       // face avant
            verts.Add(dBack); verts.Add(b); verts.Add(a);                   // face arrière
            tris.AddRange(new[] { i0, i0 + 2, i0 + 1, i0 + 3, i0 + 5, i0 + 4 });
        }
        starMesh = new Mesh { name = "TrioStar" };
        starMesh.SetVertices(verts); starMesh.SetTriangles(tris, 0);
        starMesh.RecalculateNormals(); starMesh.RecalculateBounds();
        return starMesh;
    }

    static void SetColor(Material m, Color color, float emission)
    {
        if (m == null) return;
        // Both colour names are tried so the tint takes whichever property the material's shader
        // exposes.
        if (m.HasProperty("_Color")) m.SetColor("_Color", color);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
        if (m.HasProperty("_EmissionColor"))
        {
            // The keyword is only ever switched on; dimming works through the colour value alone.
            if (emission > 0f) { m.EnableKeyword("_EMISSION"); m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive; }
            m.SetColor("_EmissionColor", color * emission);
        }
    }

    void Update()
    {
        // The star spins at 60° per second around world up, whatever the cart's orientation.
        if (star != null) star.Rotate(Vector3.up, 60f * Time.deltaTime, Space.World);
        // Clignotement : une ampoule sur trois s'atténue, le motif avance à chaque pas
        timer -= Time.deltaTime;
        if (timer > 0f) return;
        // The timer starts at zero, so the first Update applies the pattern immediately, then once
        // every half second.
        timer = 0.5f; phase++;
        for (int i = 0; i < bulbMats.Count; i++)
        {
            // One bulb in three is dimmed, and the pattern moves on each step: at phase 1 bulbs 2,
            // 5, 8 are dim, at phase 2 bulbs 1, 4, 7.
            bool on = (i + phase) % 3 != 0;
            // Dim bulbs drop to 40% colour with emission 0.2; lit ones glow at 1.8. SetColor
            // ignores null entries.
            SetColor(bulbMats[i], bulbBase[i] * (on ? 1f : 0.4f), on ? 1.8f : 0.2f);
        }
        // The light steps through the five bulb colours, returning to each after 2.5 seconds.
        if (glow != null) glow.color = BulbColors[phase % BulbColors.Length];
    }

    void OnDestroy()
    {
        // Destroys every material created by Part when the decoration goes away.
        foreach (Material m in partMats) if (m != null) Object.Destroy(m);
    }
}
