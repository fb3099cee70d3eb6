/*
 * Drives the continue vote that opens when the whole team dies. Wipe kills every player and runs
 * long enough for the vote to appear, after which Y votes to continue and N to give up. The solo
 * tests cover the money penalty, the count of continues left, the timeout default and the disabled
 * setting. The room tests check that the host tallies votes that arrive as Photon events and
 * broadcasts each step, and that a client only shows what the host sends.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class ContinueVoteTests
{
    static RunManager.Stage Stage => RunManager.instance.stage;

    static void Wipe()
    {
        Game.Kill("all");
        Engine.Run(0.1f);
    }

    [Fact]
    public void WipeOpensAVoteThatContinuesWithThePenaltyOrGivesUp()
    {
        World.Load();
        Game.NewRun();
        Wipe();
        Assert.Contains("TOUTE L'ÉQUIPE EST MORTE !", World.Screen);
        Assert.Contains("(3 restants)", World.Screen);
        Assert.Equal(RunManager.Stage.Level, Stage);

        // Continuing leaves the run currency at 75, loads one more map and re-enables the player.
        World.Press(Key.Y);
        Assert.Contains("On continue ! (-25% d'argent)", World.Screen);
        Assert.Equal(75, SemiFunc.StatGetRunCurrency());
        Assert.Equal(2, RunManager.instance.mapsLoaded);
        Assert.False(PlayerAvatar.instance.isDisabled);

        Wipe();
        World.Press(Key.N);
        Assert.Contains("Abandon... Game Over.", World.Screen);
        Assert.Equal(RunManager.Stage.GameOver, Stage);
    }

    [Fact]
    public void ContinuesRunOutUnlessUnlimitedAndComeBackWithANewRun()
    {
        World.Load();
        Game.NewRun();
        // Three continues use up the default allowance, so the fourth wipe goes straight to game
        // over, and a new run restores the count to 3.
        for (int i = 0; i < 3; i++)
        {
            Wipe();
            World.Press(Key.Y);
        }
        Wipe();
        Assert.Equal(RunManager.Stage.GameOver, Stage);

        Game.NewRun();
        Wipe();
        Assert.Contains("(3 restants)", World.Screen);

        // A maximum of 0 means no limit: after four continues, a fifth wipe still opens the vote.
        World.Load("[1. Vote Continuer]", "Continues max par partie = 0");
        Game.NewRun();
        for (int i = 0; i < 4; i++)
        {
            Wipe();
            World.Press(Key.Y);
        }
        Wipe();
        Assert.Contains("TOUTE L'ÉQUIPE EST MORTE !", World.Screen);
        Assert.Equal(RunManager.Stage.Level, Stage);
    }

    [Fact]
    public void NoVoteBeforeTheTimeRunsOutGivesTheDefault()
    {
        // With a 5 s vote that defaults to giving up, the level is still running at 4.5 s and has
        // ended at 5.5 s.
        World.Load("[1. Vote Continuer]", "Durée du vote (secondes) = 5", "Continuer si personne ne vote = false");
        Game.NewRun();
        Wipe();
        Engine.Run(4.5f);
        Assert.Equal(RunManager.Stage.Level, Stage);
        Engine.Run(1f);
        Assert.Equal(RunManager.Stage.GameOver, Stage);
    }

    [Fact]
    public void DisabledVoteLeavesThePlainGameOver()
    {
        World.Load("[1. Vote Continuer]", "Activer = false");
        Game.NewRun();
        Wipe();
        Assert.Equal(RunManager.Stage.GameOver, Stage);
    }

    [Fact]
    public void HostCountsTheRoomsVotesContinuesOnATieAndTellsTheOthers()
    {
        World.Load();
        // Four players: the local yes plus two no votes from players 2 and 3 shows 3/4 and decides
        // nothing yet. Player 4's yes then makes a 2–2 tie, which continues. The host sends one
        // 147 when the vote opens, a 149 after each of the four votes and one 150 with the result,
        // all to the other players.
        PhotonNetwork.JoinRoom("Alice", "Bob", "Carol", "Dan");
        Game.NewRun();
        Wipe();
        World.Press(Key.Y);
        PhotonNetwork.Receive(148, 2, new object[] { false });
        PhotonNetwork.Receive(148, 3, new object[] { false });
        Engine.Frame();
        Assert.Contains("(3/4)", World.Screen);
        Assert.Equal(RunManager.Stage.Level, Stage);
        Assert.Equal(1, RunManager.instance.mapsLoaded);

        PhotonNetwork.Receive(148, 4, new object[] { true });
        Assert.Equal(2, RunManager.instance.mapsLoaded);
        Assert.Equal(new byte[] { 147, 149, 149, 149, 149, 150 }, PhotonNetwork.Sent.Select(e => e.code));
        Assert.All(PhotonNetwork.Sent, e => Assert.Equal(ReceiverGroup.Others, e.receivers));
    }

    [Fact]
    public void ClientFollowsTheHostsEvents()
    {
        World.Load();
        PhotonNetwork.JoinRoom("Alice", "Bob", "Carol");
        Game.NewRun();
        // Once player 2 is master, the local player is a client, and the 147 event carrying 20f
        // and 3 opens the vote showing three continues left.
        PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.Players[2]);
        PhotonNetwork.Receive(147, 2, new object[] { 20f, 3 });
        Engine.Frame();
        Assert.Contains("(3 restants)", World.Screen);

        // A client's vote goes only to the master client as event 148. Event 149 with 1, 1, 3
        // shows 2/3, and event 150 with false ends in giving up.
        World.Press(Key.N);
        Assert.Equal((byte)148, PhotonNetwork.Sent.Last().code);
        Assert.Equal(ReceiverGroup.MasterClient, PhotonNetwork.Sent.Last().receivers);
        PhotonNetwork.Receive(149, 2, new object[] { 1, 1, 3 });
        Engine.Frame();
        Assert.Contains("(2/3)", World.Screen);

        PhotonNetwork.Receive(150, 2, new object[] { false });
        Engine.Frame();
        Assert.Contains("Abandon... Game Over.", World.Screen);
    }
}
