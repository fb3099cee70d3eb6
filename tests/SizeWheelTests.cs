/*
 * Exercises the size wheel in the truck. Pressing T sends a message with code 152 whose first
 * items are the spinner's number and name, followed by the chosen slot. When the spin ends, the
 * result is announced and applied only to the spinner, setting WheelSize, the avatar scale and
 * trio.size. Spins are limited per truck visit unless the limit is 0. F6 places the wheel on an
 * aimed wall, writes the placement into the config and reads it back on the next load.
 */
using System.IO;
using System.Linq;
using Photon.Pun;
using TrioMod;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class SizeWheelTests
{
    /// <summary>
    /// Starts a run, changes level and waits three seconds so the wheel and its prompt exist before
    /// a test presses keys.
    /// </summary>
    static void Truck()
    {
        Game.NewRun();
        RunManager.instance.ChangeLevel(true, false);
        Engine.Run(3f);
    }

    static Transform Wheel() => TruckScreenText.instance.transform.root.GetComponentsInChildren<Transform>(true)
        .Single(t => t.name == "TrioMod Roue des tailles");

    [Fact]
    public void SpinResultGoesToTheSpinnerOnly()
    {
        World.Load();
        PhotonNetwork.JoinRoom("Alice", "Bob");
        Truck();
        // A spin received from Bob, player 2, with slot 2 is announced as PETIT (x0.8) after the
        // spin time. The local WheelSize stays -1 because the result belongs to the spinner.
        PhotonNetwork.Receive(152, 2, new object[] { 2, "Bob", 2, 0f });
        Engine.Run(5.1f);
        Assert.Contains("Bob : PETIT (x0.8) !", World.Screen);
        Assert.Equal(-1f, PlayerSizeSync.WheelSize);

        World.Press(Key.T);
        var sent = (object[])PhotonNetwork.Sent.Single(e => e.code == 152).content;
        Assert.Equal(new object[] { 1, "Alice" }, sent.Take(2));
        Engine.Run(6.2f);
        string[] names = { "FOURMI", "SOURIS", "PETIT", "NORMAL", "GRAND", "COSTAUD", "COLOSSE", "GÉANT" };
        float[] factors = { 0.5f, 0.65f, 0.8f, 1f, 1.1f, 1.25f, 1.4f, 1.5f };
        // The third item of the sent message is the slot index, which selects both the name and
        // the factor below.
        int idx = (int)sent[2];
        Assert.Equal(factors[idx], PlayerSizeSync.WheelSize);
        // The 0.## format drops trailing zeros, so 0.65 shows as x0.65 and 1 as x1, matching the
        // announcement.
        Assert.Contains($"Alice : {names[idx]} (x{factors[idx]:0.##}) !", World.Screen);
        Assert.Equal(PlayerSizeSync.WheelSize, PlayerAvatar.instance.transform.localScale.x, 3);
        Assert.Equal(PlayerSizeSync.WheelSize, PhotonNetwork.LocalPlayer.CustomProperties["trio.size"]);
    }

    [Fact]
    public void OneSpinPerTruckVisit()
    {
        World.Load();
        Truck();
        Assert.Contains("[T] Faire tourner la roue des tailles", World.Screen);
        World.Press(Key.T);
        Assert.Contains("Joueur fait tourner la roue des tailles…", World.Screen);
        Engine.Run(6f);
        // After the first spin ends, T starts nothing else during the same visit.
        World.Press(Key.T);
        Assert.DoesNotContain("fait tourner", World.Screen);

        // Leaving and entering the truck again resets the count, so T spins once more.
        RunManager.instance.ChangeLevel(false, false);
        RunManager.instance.ChangeLevel(true, false);
        Engine.Run(3f);
        World.Press(Key.T);
        Assert.Contains("Joueur fait tourner la roue des tailles…", World.Screen);
    }

    [Fact]
    public void NoLimitWhenSpinsAreZero()
    {
        // A limit of 0 removes the limit, so a second spin in the same visit starts.
        World.Load("[7. Roue des tailles]", "Tours par passage au camion = 0");
        Truck();
        World.Press(Key.T);
        Engine.Run(6f);
        World.Press(Key.T);
        Assert.Contains("Joueur fait tourner la roue des tailles…", World.Screen);
    }

    [Fact]
    public void PlacementIsWrittenAndReadBackOnTheNextStart()
    {
        World.Load();
        Truck();
        // Looking toward a point at z = -10 is refused, and the screen asks for a closer wall.
        Game.Look(new Vector3(0f, 1.6f, -10f));
        World.Press(Key.F6);
        Assert.Contains("Vise un mur plus proche pour placer la roue", World.Screen);

        Game.Look(new Vector3(0f, 1.6f, 5f));
        World.Press(Key.F6);
        Assert.Contains("Roue placée ici ! (enregistré)", World.Screen);
        Vector3 placed = Wheel().position;
        Assert.Equal(3.17f, placed.z, 2);
        string line = File.ReadAllLines(World.CfgPath).Single(l => l.StartsWith("Emplacement enregistré = "));
        // The saved value holds seven numbers separated by semicolons.
        Assert.Equal(7, line.Split('=')[1].Split(';').Length);

        // Loading a config that contains only that line puts the wheel back at the same position.
        World.Load("[7. Roue des tailles]", line);
        Truck();
        Assert.Equal(0f, Vector3.Distance(placed, Wheel().position), 3);
    }
}
