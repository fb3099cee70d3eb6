/*
 * Checks the Christmas decoration that is attached as a child under each grab cart. Decorated
 * relies on one engine frame after a cart spawns being enough for exactly one decoration to exist.
 * The tests read private state (bulbMats, bulbBase, star, phase) through reflection with Get, and
 * reach the private static CartBox through Box. Together they cover the built pieces, the config
 * switches, the blink cycle and the three outcomes of measuring a cart's box.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TrioMod;
using UnityEngine;
using Xunit;

public class ChristmasCartTests
{
    /// <summary>
    /// Covers private and static members alike, because the fields and CartBox that the tests reach
    /// are not public.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// A wrong field name makes GetField return null and the call throw, so a renamed field fails
    /// the test here instead of passing.
    /// </summary>
    static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Any).GetValue(o);

    /// <summary>
    /// Single throws when the cart has no decoration or has two, so every caller also checks that
    /// exactly one was added after a single frame.
    /// </summary>
    static ChristmasCart Decorated(out PhysGrabCart cart)
    {
        Game.NewRun();
        cart = Game.SpawnCart();
        Engine.Frame();
        // Passing true includes inactive children, so a decoration that exists but is disabled is
        // still found.
        return cart.GetComponentsInChildren<ChristmasCart>(true).Single();
    }

    [Fact]
    public void CartIsDecoratedThroughThePatchOnceWithBulbsPairedToTheirColoursAndALight()
    {
        World.Load();
        ChristmasCart cc = Decorated(out PhysGrabCart cart);

        Assert.Equal("TrioMod Noël", cc.name);
        Assert.Same(cart.transform, cc.transform.parent);
        Assert.Empty(cc.GetComponentsInChildren<Collider>(true));
        var meshes = cc.GetComponentsInChildren<MeshFilter>().Select(f => f.sharedMesh.name).ToList();
        Assert.Equal(4, meshes.Count(n => n == "TrioCone"));
        Assert.Equal(1, meshes.Count(n => n == "TrioStar"));
        Assert.Equal("Lumière", cc.GetComponentInChildren<Light>().name);

        var mats = Get<List<Material>>(cc, "bulbMats");
        var cols = Get<List<Color>>(cc, "bulbBase");
        var shown = cc.GetComponentsInChildren<MeshRenderer>().Select(r => r.sharedMaterial).ToList();
        // There are 65 bulbs, and bulbMats and bulbBase are paired by index. At rest each material
        // shows its base colour, and its emission is 1.6 times that colour.
        Assert.Equal(65, mats.Count);
        Assert.Equal(mats.Count, cols.Count);
        for (int i = 0; i < mats.Count; i++)
        {
            Assert.Contains(mats[i], shown);
            Assert.Equal(cols[i], mats[i].color);
            Assert.Equal(cols[i] * 1.6f, mats[i].GetColor("_EmissionColor"));
        }

        // Calling Start again on a decorated cart and spawning a second cart must leave one
        // decoration on the first cart and one on the new cart, so the patch never stacks a second
        // copy.
        typeof(PhysGrabCart).GetMethod("Start", Any).Invoke(cart, null);
        Game.SpawnCart();
        Engine.Frame();
        Assert.Single(cart.GetComponentsInChildren<ChristmasCart>(true));
        Assert.Equal(2, Engine.Roots.Count(r => r.GetComponentInChildren<ChristmasCart>() != null));
    }

    [Fact]
    public void LightOffLeavesTheLightOutAndDecorationOffLeavesCartsBare()
    {
        // With the light entry off, the decoration is still built with its bulbs, but no Light
        // exists on it, not even an inactive one.
        World.Load("[3. Noël]", "Lumière de guirlande = false");
        ChristmasCart cc = Decorated(out _);
        Assert.Null(cc.GetComponentInChildren<Light>(true));
        Assert.NotEmpty(Get<List<Material>>(cc, "bulbMats"));

        // Switching the setting off at runtime affects only carts spawned after the change.
        Plugin.XmasCarts.Value = false;
        PhysGrabCart bare = Game.SpawnCart();
        Engine.Frame();
        Assert.Null(bare.GetComponentInChildren<ChristmasCart>(true));
    }

    [Fact]
    public void BulbsBlinkOneInThreeAndTheLightAndStarFollowEveryHalfSecond()
    {
        World.Load();
        ChristmasCart cc = Decorated(out _);
        var mats = Get<List<Material>>(cc, "bulbMats");
        var cols = Get<List<Color>>(cc, "bulbBase");
        Transform star = Get<Transform>(cc, "star");
        Quaternion turned = star.rotation;
        // One 1/60 s step reaches phase 1 and a further 0.51 s reaches phase 2, so the phase
        // advances on the first update and then every half second.
        for (int phase = 1; phase <= 2; phase++)
        {
            Engine.Run(phase == 1 ? 1f / 60f : 0.51f);
            Assert.Equal(phase, Get<int>(cc, "phase"));
            for (int i = 0; i < mats.Count; i++)
            {
                // Bulb i is dimmed when i + phase is a multiple of 3; in phase 1 that is bulbs 2,
                // 5, 8 and so on. A lit bulb has its base colour and 1.8 times that as emission. A
                // dimmed bulb has 0.4 times its base colour and 0.08 times it as emission.
                bool on = (i + phase) % 3 != 0;
                Assert.Equal(cols[i] * (on ? 1f : 0.4f), mats[i].color);
                Assert.Equal(cols[i] * (on ? 1f : 0.4f) * (on ? 1.8f : 0.2f), mats[i].GetColor("_EmissionColor"));
            }
            // The light takes the base colour of the bulb at index phase, and the star has turned
            // again by every phase.
            Assert.Equal(cols[phase], cc.GetComponentInChildren<Light>().color);
            Assert.NotEqual(turned, star.rotation);
            turned = star.rotation;
        }
    }

    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, actual.ToString());

    /// <summary>
    /// CartBox takes the cart and an out Bounds. Invoke writes the out value back into args[1],
    /// which is read only when the call returns true; otherwise the helper returns null.
    /// </summary>
    static Bounds? Box(PhysGrabCart cart)
    {
        var args = new object[] { cart, null };
        return (bool)typeof(ChristmasCart).GetMethod("CartBox", Any).Invoke(null, args) ? (Bounds)args[1] : null;
    }

    [Fact]
    public void BoxComesFromTheWallCollidersElseFromTheMeshBoundsElseNothingIsBuilt()
    {
        World.Load();
        Game.NewRun();
        PhysGrabCart cart = Game.SpawnCart();
        // With the Murs child rotated and a handle collider centred two units up, the box still
        // spans heights 0 to 0.6, so the handle does not count toward it.
        cart.GetComponentsInChildren<Transform>().Single(t => t.name == "Murs").localRotation = Quaternion.Euler(0f, 90f, 0f);
        var handle = new GameObject("Poignée");
        handle.transform.SetParent(cart.transform, false);
        handle.AddComponent<BoxCollider>().center = Vector3.up * 2f;
        Bounds b = Box(cart).Value;
        Near(new Vector3(-0.725f, 0f, -0.525f), b.min);
        Near(new Vector3(0.725f, 0.6f, 0.525f), b.max);

        // This cart has no walls child, only cartMesh, so its box comes from the mesh bounds. The
        // vertices span x -0.5..0.5, y 0..0.3 and z -0.25..0.25. Scaling by 2 gives -1..1, 0..0.6
        // and -0.5..0.5, and the 0.2 lift moves y to 0.2..0.8. The root's x of 5 does not appear,
        // so the box is in the cart's own space.
        var own = new GameObject("Caddie");
        own.transform.position = new Vector3(5f, 0f, 0f);
        var mesh = new GameObject("Corps");
        mesh.transform.SetParent(own.transform, false);
        mesh.transform.localPosition = new Vector3(0f, 0.2f, 0f);
        mesh.transform.localScale = Vector3.one * 2f;
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { new Vector3(-0.5f, 0f, -0.25f), new Vector3(0.5f, 0.3f, 0.25f) } };
        PhysGrabCart meshCart = own.AddComponent<PhysGrabCart>();
        meshCart.cartMesh = mesh.AddComponent<MeshRenderer>();
        b = Box(meshCart).Value;
        Near(new Vector3(-1f, 0.2f, -0.5f), b.min);
        Near(new Vector3(1f, 0.8f, 0.5f), b.max);
        Engine.Frame();
        Assert.NotNull(own.GetComponentInChildren<ChristmasCart>());

        // With neither walls nor a mesh, no box is found and no child is built; Skip(1) drops the
        // cart's own transform.
        PhysGrabCart empty = new GameObject("Vide").AddComponent<PhysGrabCart>();
        Engine.Frame();
        Assert.Null(Box(empty));
        Assert.Empty(empty.GetComponentsInChildren<Transform>().Skip(1));
    }
}
