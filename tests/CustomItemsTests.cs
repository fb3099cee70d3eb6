/*
 * Covers the two items built at run start from existing shop items: a grapple cloned from the
 * handgun and a jetpack cloned from the zero gravity orb. Run captures console output while an
 * action runs so the creation log can be checked, Use holds the use input and advances time
 * through it, and Shop looks an item up by key or returns null. The tests check that the clones
 * swap in their own behaviours without altering the base items, and the grapple and jetpack
 * timings seen on screen.
 */
using System;
using System.IO;
using TrioMod;
using UnityEngine;
using Xunit;

public class CustomItemsTests
{
    static string Run(Action start)
    {
        TextWriter was = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // The finally block restores the console writer even when the action throws, so later
        // output is not captured.
        try { start(); } finally { Console.SetOut(was); }
        return log.ToString();
    }

    /// <summary>
    /// One frame runs first, then the remaining time less that frame's delta, so the total time
    /// advanced is about the given seconds.
    /// </summary>
    static void Use(float seconds)
    {
        Game.Use(seconds);
        Engine.Frame();
        Engine.Run(seconds - Time.deltaTime);
    }

    static Item Shop(string name) => StatsManager.instance.itemDictionary.TryGetValue(name, out Item i) ? i : null;

    [Fact]
    public void RunMakesBothItemsFromTheBaseItemsAndLeavesThemWhole()
    {
        World.Load();
        string log = Run(Game.NewRun);

        Assert.Contains("Nouvel objet « Grappin » créé (base : Item Gun Handgun).", log);
        Assert.Contains("Nouvel objet « Souffleur-Fusée » créé (base : Item Orb Zero Gravity).", log);
        Item grapple = Shop("Item Trio Grappin"), jet = Shop("Item Trio Souffleur Fusee");
        // The grapple's price is the handgun's 10–14 range times 1.3, while the jetpack has a
        // fixed 12–15.
        Assert.Equal(("Grappin", 10f * 1.3f, 14f * 1.3f), (grapple.itemName, grapple.value.valueMin, grapple.value.valueMax));
        Assert.Equal(("Souffleur-Fusée", 12f, 15f), (jet.itemName, jet.value.valueMin, jet.value.valueMax));
        GameObject g = grapple.prefab.Prefab, j = jet.prefab.Prefab;
        // The clone's prefab is inactive, carries the new behaviour in place of the base one, and
        // its ItemAttributes points back to the new item.
        Assert.False(g.activeInHierarchy);
        Assert.NotNull(g.GetComponent<GrappleBehaviour>());
        Assert.Null(g.GetComponent<ItemGun>());
        Assert.Same(grapple, g.GetComponent<ItemAttributes>().item);
        Assert.NotNull(j.GetComponent<JetpackBehaviour>());
        Assert.Null(j.GetComponent<ItemOrb>());

        // The base handgun keeps its price range, its ItemGun and its grey 0.3 material, and the
        // grapple has a material of its own.
        Item gun = Shop("Item Gun Handgun");
        Assert.Equal((10f, 14f), (gun.value.valueMin, gun.value.valueMax));
        Assert.NotNull(gun.prefab.Prefab.GetComponent<ItemGun>());
        Assert.NotNull(Shop("Item Orb Zero Gravity").prefab.Prefab.GetComponent<ItemOrb>());
        Assert.Equal(new Color(0.3f, 0.3f, 0.3f), gun.prefab.Prefab.GetComponent<MeshRenderer>().sharedMaterial.color);
        Assert.NotEqual(gun.prefab.Prefab.GetComponent<MeshRenderer>().sharedMaterial, g.GetComponent<MeshRenderer>().sharedMaterial);

        // A second new run leaves five entries in the dictionary, so the items are not added
        // twice.
        Run(Game.NewRun);
        Assert.Equal(5, StatsManager.instance.itemDictionary.Count);
    }

    [Fact]
    public void OffMakesNothingAndAMissingBaseOnlySkipsItsItem()
    {
        World.Load("[5. Nouveaux objets]", "Activer = false");
        // With the feature off, nothing is logged and no item is made.
        Assert.Equal("", Run(Game.NewRun));
        Assert.Null(Shop("Item Trio Grappin"));

        World.Load();
        // Removing the orb logs that its base is missing and skips only the jetpack; the grapple
        // is still made.
        StatsManager.instance.itemDictionary.Remove("Item Orb Zero Gravity");
        string log = Run(Game.NewRun);
        Assert.Contains("Objet de base introuvable pour « Souffleur-Fusée ».", log);
        Assert.Null(Shop("Item Trio Souffleur Fusee"));
        Assert.NotNull(Shop("Item Trio Grappin"));
    }

    [Fact]
    public void GrappleHooksInRangePullsAndLetsGoOnArrivalOnUseOrAfterFourSeconds()
    {
        // With an 80 m range, aiming at a point 6 m ahead hooks at once. The pull brings the
        // player to z 1.5–4 within 0.2 s and releases on arrival by about 1.2 s, at z 4.5–5.75.
        World.Load("[5. Nouveaux objets]", "Portée Grappin (m) = 80");
        Game.NewRun();
        Game.Buy("Grappin");
        Engine.Frame();
        Assert.Equal("Grappin : vise et appuie sur [Utiliser]", World.Screen);
        Transform me = PlayerAvatar.instance.transform;

        Game.Look(new Vector3(0f, 1.6f, 6f));
        Use(0f);
        Assert.Equal("Grappin : accroché ! ([Utiliser] pour lâcher)", World.Screen);
        Engine.Run(0.2f);
        Assert.InRange(me.position.z, 1.5f, 4f);
        Engine.Run(1f);
        Assert.Equal("Grappin : vise et appuie sur [Utiliser]", World.Screen);
        Assert.InRange(me.position.z, 4.5f, 5.75f);

        // From z -80 the target lies beyond 80 m, so using the grapple does not hook.
        Game.Go(new Vector3(1f, 0f, -80f));
        Game.Look(new Vector3(1f, 1.6f, 6f));
        Use(0f);
        Assert.Equal("Grappin : vise et appuie sur [Utiliser]", World.Screen);

        // From z -60 the target is in range. A second use 0.5 s after hooking lets go; a fresh
        // hook holds at 3.8 s and lets go by itself by 4.1 s, with the player still short of z 0.
        Game.Go(new Vector3(1f, 0f, -60f));
        Use(0f);
        Engine.Run(0.5f);
        Use(0f);
        Assert.Equal("Grappin : vise et appuie sur [Utiliser]", World.Screen);
        Use(0f);
        Engine.Run(3.8f);
        Assert.Contains("accroché", World.Screen);
        Engine.Run(0.3f);
        Assert.Equal("Grappin : vise et appuie sur [Utiliser]", World.Screen);
        Assert.True(me.position.z < 0f);
    }

    [Fact]
    public void JetpackLiftsWhileHeldStopsWhenEmptyAndRefillsOnRelease()
    {
        World.Load();
        Game.NewRun();
        ParticleSystem flame = Game.Buy("Souffleur-Fusée").GetComponent<ParticleSystem>();
        Engine.Frame();
        Assert.Equal("Souffleur-Fusée [||||||||||]  maintiens [Utiliser]", World.Screen);

        // The ten-mark fuel bar lasts about 3 s: holding for 1.5 s leaves five marks. The flame
        // stops within 0.1 s of release, and the bar is full again 2.1 s later.
        Use(1.5f);
        Assert.True(PlayerAvatar.instance.transform.position.y > 3f);
        Assert.True(flame.isPlaying);
        Assert.Equal("Souffleur-Fusée [|||||.....]  maintiens [Utiliser]", World.Screen);
        Engine.Run(0.1f);
        Assert.False(flame.isPlaying);
        Engine.Run(2f);
        Assert.Equal("Souffleur-Fusée [||||||||||]  maintiens [Utiliser]", World.Screen);

        // Holding for 5 s empties the bar after about 3 s, and the player then falls while still
        // holding. In the 2.1 s after release, half the bar comes back.
        Game.Use(5f);
        Engine.Run(3.2f);
        float empty = PlayerAvatar.instance.transform.position.y;
        Engine.Run(1.5f);
        Assert.True(PlayerAvatar.instance.transform.position.y < empty);
        Assert.Equal("Souffleur-Fusée [..........]  maintiens [Utiliser]", World.Screen);
        Engine.Run(2.4f);
        Assert.Equal("Souffleur-Fusée [|||||.....]  maintiens [Utiliser]", World.Screen);
    }
}
