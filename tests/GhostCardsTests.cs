/*
 * Covers ghost cards. A dead player is dealt a hand of three cards after a delay, picks one with a
 * number key, and the choice goes to all players as event 151. Received card events act on the
 * living local player, and some cards act only when the local player is master. Card fakes that
 * event from Bob with a given card id, and Scale reads a player's x scale.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using Photon.Realtime;
using TrioMod;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class GhostCardsTests
{
    static void Card(int id) => PhotonNetwork.Receive(151, 2, new object[] { id, "Bob" });
    static float Scale(string name) => World.Player(name).transform.localScale.x;

    [Fact]
    public void GhostIsDealtAHandAfterTheDelayAndPlaysACardToAll()
    {
        World.Load();
        PhotonNetwork.JoinRoom("Alice", "Bob", "Carol");
        Game.NewRun();
        Game.Kill("me");
        // The hand is not shown 9.5 s after death but is shown by 10.5 s. Card lines are the
        // labels starting with "<b>[", and the colour tags seen include the two checked below.
        Engine.Run(9.5f);
        Assert.DoesNotContain("choisis une carte", World.Screen);
        Engine.Run(1f);
        string[] lines = Engine.Labels.Where(l => l.StartsWith("<b>[")).ToArray();
        Assert.Equal(3, lines.Length);
        Assert.Contains(lines, l => l.Contains("#7CFC7C"));
        Assert.Contains(lines, l => l.Contains("#FF9060"));
        // The card's name is the text inside its first colour tag.
        string first = Regex.Match(lines[0], "<color=#\\w+>(.+?)</color>").Groups[1].Value;

        // Digit1 plays the first card: event 151 goes to All with the ghost's name at index 1, and
        // a new hand comes 45 s later.
        World.Press(Key.Digit1);
        var sent = PhotonNetwork.Sent.Single();
        Assert.Equal((byte)151, sent.code);
        Assert.Equal(ReceiverGroup.All, sent.receivers);
        Assert.Equal("Alice", ((object[])sent.content)[1]);
        Engine.Run(0.5f);
        Assert.Contains($"Alice (fantôme) a lancé : {first}  —  ", World.Screen);
        Assert.Contains("Fantôme : nouvelles cartes dans 45 s", World.Screen);
        Engine.Run(45.1f);
        Assert.Contains("Fantôme : choisis une carte !", World.Screen);
        string second = Regex.Match(Engine.Labels.Where(l => l.StartsWith("<b>[")).ElementAt(1), "<color=#\\w+>(.+?)</color>").Groups[1].Value;
        World.Press(Key.Digit2);
        Engine.Run(0.5f);
        Assert.Contains($"Alice (fantôme) a lancé : {second}  —  ", World.Screen);
    }

    [Fact]
    public void NoHandWithNobodyAliveOrWhenOff()
    {
        // With every player dead, or with the feature off and only the local player dead, no hand
        // appears and no 151 event is sent.
        foreach (string cfg in new[] { "Activer = true", "Activer = false" })
        {
            World.Load("[6. Fantômes]", cfg);
            PhotonNetwork.JoinRoom("Alice", "Bob");
            Game.NewRun();
            Game.Kill(cfg.EndsWith("true") ? "all" : "me");
            Engine.Run(11f);
            World.Press(Key.Digit1);
            Assert.DoesNotContain("Fantôme", World.Screen);
            Assert.DoesNotContain(PhotonNetwork.Sent, e => e.code == 151);
        }
    }

    [Fact]
    public void PlayedCardChangesTheLivingPlayerOnly()
    {
        World.Load();
        PhotonNetwork.JoinRoom("Alice", "Bob");
        Game.NewRun();
        Engine.Run(0.1f);
        PlayerAvatar me = PlayerAvatar.instance;
        PlayerController c = PlayerController.instance;
        me.playerHealth.Hurt(50, false);
        Game.Go(new Vector3(0f, 0f, 5f));

        // Id 99 does nothing. Card 0 heals 50 to 80, card 1 refills energy, card 4 starts a
        // tumble, card 6 sets horizontal speed 9 and vertical speed 5, and card 3 sets vertical
        // speed 3, lifting the player above 1.
        Card(99);
        Engine.Frame();
        Assert.DoesNotContain("fantôme", World.Screen);
        Assert.Equal(50, me.playerHealth.health);

        Card(0);
        Assert.Equal(80, me.playerHealth.health);
        Card(1);
        Assert.Equal(c.EnergyStart, c.EnergyCurrent);
        Card(4);
        Engine.Run(2f);
        Assert.True(me.tumble.isTumbling);
        Card(6);
        Assert.Equal(9f, new Vector3(c.velocity.x, 0f, c.velocity.z).magnitude, 3);
        Assert.Equal(5f, c.velocity.y, 3);
        Engine.Run(3f);
        Card(3);
        Assert.Equal(3f, c.velocity.y, 3);
        Engine.Run(1f);
        Assert.True(c.transform.position.y > 1f);

        // Once the local player is dead, a card no longer refills their energy.
        Game.Kill("me");
        Game.Go(Vector3.zero);
        Card(1);
        Assert.True(c.EnergyCurrent < c.EnergyStart);
    }

    [Fact]
    public void HostOnlyCardsActOnTheMasterOnly()
    {
        World.Load();
        PhotonNetwork.JoinRoom("Alice", "Bob", "Carol");
        Game.NewRun();
        // Player 2 is set to scale 1.3 and player 3 is killed. Card 5 shrinks the living players
        // to 0.45 for 21 s while the dead Carol stays at 1; afterwards Alice returns to 1 and Bob
        // to his own 1.3.
        Game.SetSize(2, 1.3f);
        Engine.Run(1.1f);
        Game.Kill("3");

        Card(5);
        Assert.Equal(Time.time + 21f, PlayerSizeSync.PauseUntil, 3);
        Assert.Equal(0.45f, Scale("Alice"), 3);
        Assert.Equal(0.45f, Scale("Bob"), 3);
        Assert.Equal(1f, Scale("Carol"), 3);
        Engine.Run(19.5f);
        Assert.Equal(0.45f, Scale("Bob"), 3);
        Engine.Run(1f);
        Assert.Equal(1f, Scale("Alice"), 3);
        Engine.Run(2f);
        Assert.Equal(1.3f, Scale("Bob"), 3);

        // Card 7 grows the player to 1.6, and card 2 marks three valuables as discovered.
        Card(7);
        Assert.Equal(1.6f, Scale("Alice"), 3);
        Card(2);
        Assert.Equal(3, ValuableDirector.instance.valuableList.Count(v => v.discovered));

        Engine.Run(16f);
        // After the master role passes to player 2, cards 2 and 5 change neither the valuables nor
        // Alice's scale.
        PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.Players[2]);
        Card(2);
        Card(5);
        Assert.Equal(3, ValuableDirector.instance.valuableList.Count(v => v.discovered));
        Assert.Equal(1f, Scale("Alice"), 3);
    }
}
