/*
 * Checks player sizes. Each player's wish travels in the trio.size custom property, and the host
 * scales that player's avatar to it, caps it, reapplies it after the scale is lost, and restores
 * the avatar at 1. A host setting can forbid sizes for everyone, and once another player is master
 * client this client stops applying wishes. The local size also changes speed and grab and throw
 * strength by powers of the size, unless that option is off.
 */
using Photon.Pun;
using ScalerCore;
using TrioMod;
using UnityEngine;
using Xunit;

public class PlayerSizeTests
{
    static float Scale(string name) => World.Player(name).transform.localScale.x;

    [Fact]
    public void HostAppliesEachWishAgainAfterALostScaleAndRestoresAtOne()
    {
        World.Load();
        PhotonNetwork.JoinRoom("Alice", "Bob");
        Game.NewRun();
        Engine.Run(1.1f);
        // With no size chosen, the local player still publishes 1 under trio.size.
        Assert.Equal(1f, PhotonNetwork.LocalPlayer.CustomProperties["trio.size"]);

        // Player 2 is Bob, as Players[2] below also shows.
        Game.SetSize(2, 1.3f);
        Engine.Run(1.1f);
        Assert.Equal(1.3f, Scale("Bob"), 3);
        // A scale removed from outside is back within the next second, so wishes are reapplied
        // repeatedly rather than set once.
        ScaleManager.ForceRestore(World.Player("Bob").gameObject);
        Engine.Run(1.1f);
        Assert.Equal(1.3f, Scale("Bob"), 3);

        Game.SetSize(2, 3f);
        Engine.Run(1.1f);
        // A wish of 3 is held to 1.5.
        Assert.Equal(1.5f, Scale("Bob"), 3);
        Game.SetSize(2, 1f);
        Engine.Run(1.1f);
        Assert.Equal(1f, Scale("Bob"), 3);
        // At a wish of 1 the avatar is restored rather than scaled to 1, so ScaleManager no longer
        // reports it as scaled.
        Assert.False(ScaleManager.IsScaled(World.Player("Bob").gameObject));

        // With Bob as master client, this client no longer applies his new wish, and he stays at
        // 1.
        PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.Players[2]);
        Game.SetSize(2, 1.2f);
        Engine.Run(1.1f);
        Assert.Equal(1f, Scale("Bob"), 3);
    }

    [Fact]
    public void HostThatDisallowsSizesScalesNobody()
    {
        World.Load("[4. Taille du joueur]", "Autoriser les tailles (hôte) = false");
        PhotonNetwork.JoinRoom("Alice", "Bob");
        Game.NewRun();
        Game.SetSize(2, 1.3f);
        Engine.Run(2.1f);
        Assert.Equal(1f, Scale("Bob"), 3);
    }

    [Fact]
    public void SizeTradesSpeedForStrengthAndSwapsTheMultipliers()
    {
        World.Load("[4. Taille du joueur]", "Ma taille = 0.6");
        Game.NewRun();
        Engine.Run(2f);
        PlayerController c = PlayerController.instance;
        PhysGrabber grabber = PlayerAvatar.instance.physGrabber;
        Assert.Equal(0.6f, PlayerAvatar.instance.transform.localScale.x, 3);
        // Worked numbers at size 0.6: speed is 0.6^-0.7 ≈ 1.43 and strength is 0.6^1.2 ≈ 0.54, so
        // a smaller player moves faster and grabs and throws more weakly.
        Assert.Equal(Mathf.Pow(0.6f, -0.7f), c.overrideSpeedMultiplier, 3);
        Assert.True(c.overrideSpeedTimer > 0f);
        Assert.Equal(Mathf.Pow(0.6f, 1.2f), grabber.grabStrength, 3);
        Assert.Equal(Mathf.Pow(0.6f, 1.2f), grabber.throwStrength, 3);

        // A config change during play is picked up. At 1.5, speed becomes 1.5^-0.7 ≈ 0.75 and
        // strength becomes 1.5^1.2 ≈ 1.63.
        Plugin.PlayerSize.Value = 1.5f;
        Engine.Run(1.1f);
        Assert.Equal(Mathf.Pow(1.5f, -0.7f), c.overrideSpeedMultiplier, 3);
        Assert.Equal(Mathf.Pow(1.5f, 1.2f), grabber.grabStrength, 3);

        // Back at 1, the speed override is cancelled by zeroing its timer, strength returns to 1
        // and so does the scale.
        Plugin.PlayerSize.Value = 1f;
        Engine.Run(1.1f);
        Assert.Equal(0f, c.overrideSpeedTimer);
        Assert.Equal(1f, grabber.grabStrength, 3);
        Assert.Equal(1f, PlayerAvatar.instance.transform.localScale.x, 3);
    }

    [Fact]
    public void SizeWithoutStatsLeavesSpeedAndStrength()
    {
        // With the stats option off the scale still applies, but the speed override is never
        // started and strength stays at 1.
        World.Load("[4. Taille du joueur]", "Ma taille = 0.6", "La taille change vitesse et force = false");
        Game.NewRun();
        Engine.Run(2f);
        Assert.Equal(0.6f, PlayerAvatar.instance.transform.localScale.x, 3);
        Assert.Equal(0f, PlayerController.instance.overrideSpeedTimer);
        Assert.Equal(1f, PlayerAvatar.instance.physGrabber.grabStrength);
    }
}
