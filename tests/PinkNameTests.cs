/*
 * Checks how the plug-in marks one chosen player. A player matched by name in any letter case, or
 * by PinkName.SteamId, gets hearts around the name tag, a pink tag colour, heart and trail
 * particle effects, a hearted pink row in the lobby list and a pink chat nickname. Helpers read
 * the tag, the effect names under the avatar visuals, and the nickname that chat produces. They
 * also read the size of the runner's private collections through reflection. Further tests cover
 * fonts without a heart glyph, effects rebuilt when destroyed, the first player getting only the
 * trail, and cleanup when a marked player leaves.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using TMPro;
using TrioMod;
using UnityEngine;
using Xunit;

public class PinkNameTests
{
    static TMP_Text Tag(string name) => World.Player(name).GetComponentInChildren<WorldSpaceUIPlayerName>().text;
    /// <summary>
    /// The true argument includes inactive children, so effects that are switched off are still
    /// listed.
    /// </summary>
    static string[] Effects(string name) =>
        World.Player(name).playerAvatarVisuals.GetComponentsInChildren<ParticleSystem>(true).Select(p => p.name).ToArray();
    static string Nick(string name)
    {
        // The chat send sets currentNickname as a side effect, which is what the helper returns.
        TruckScreenText.instance.ChatMessageSend(name, "salut");
        return TruckScreenText.instance.currentNickname;
    }
    /// <summary>
    /// Reads the runner's private hearts or trails field through reflection to show that entries
    /// are dropped when a player goes away. It throws if the field is renamed or no longer
    /// implements ICollection.
    /// </summary>
    static int Count(string field) =>
        ((ICollection)typeof(PinkName).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(Engine.Roots.Single(o => o.name == "TrioMod_Runner").GetComponent<PinkName>())).Count;
    /// <summary>
    /// Colours come from float arithmetic, so the summed per-channel difference is compared with a
    /// small tolerance instead of using exact equality.
    /// </summary>
    static void Near(Color want, Color got) =>
        Assert.True(Mathf.Abs(want.r - got.r) + Mathf.Abs(want.g - got.g) + Mathf.Abs(want.b - got.b) + Mathf.Abs(want.a - got.a) < 1e-4f, got.ToString());

    [Fact]
    public void PinkGuestIsPinkWithHeartsInTagLobbyListAndChat()
    {
        World.Load();
        PhotonNetwork.JoinRoom("Alice", "Bob", "Pink_Guest");
        Game.NewRun();
        Engine.Run(2f);

        Assert.Equal("♥ Pink_Guest ♥", Tag("Pink_Guest").text);
        Near(new Color(1f, 0.42f, 0.75f, 0.96f), Tag("Pink_Guest").color);
        Assert.Equal("Bob", Tag("Bob").text);
        Assert.Equal(new Color(1f, 1f, 1f, 0.6f), Tag("Bob").color);
        Assert.Equal(new[] { "TrioMod Cœurs", "TrioMod Trace" }, Effects("Pink_Guest"));
        Assert.Empty(Effects("Bob"));
        Assert.Empty(Effects("Alice"));
        // Killing the third player to join, Pink_Guest, stops the particles from emitting while
        // they stay attached to the avatar.
        Game.Kill("3");
        Engine.Run(2f);
        Assert.All(World.Player("Pink_Guest").playerAvatarVisuals.GetComponentsInChildren<ParticleSystem>(true), p => Assert.False(p.isEmitting));

        RunManager.instance.ChangeLevel(true, false);
        Engine.Frame();
        var rows = Engine.Roots.SelectMany(r => r.GetComponentsInChildren<MenuPlayerListed>()).Select(r => r.playerName).ToArray();
        Assert.Equal(new[] { "Alice", "Bob", "♥ Pink_Guest ♥" }, rows.Select(t => t.text));
        Assert.Equal(new Color(0.8f, 0.8f, 0.8f, 1f), rows[1].color);
        // Rangée grise à 0,8 : 0,55 + 0,45 × InverseLerp(0,2 ; 1 ; 0,8) = 0,8875 du rose.
        Near(new Color(0.8875f, 0.42f * 0.8875f, 0.75f * 0.8875f, 1f), rows[2].color);

        // The marked player's chat name keeps the hearts and gets the pink hex colour. Any other
        // name is wrapped in white.
        Assert.Equal("\n\n<color=#FF6BBF><b>♥ Pink_Guest ♥:</b></color>\n", Nick("Pink_Guest"));
        Assert.Equal("\n\n<color=#FFFFFF><b>Alice:</b></color>\n", Nick("Alice"));
    }

    [Fact]
    public void SteamIdOrNameInAnyCaseMarks_FontWithoutHeartGetsLt3_EffectsFollowTheMatch()
    {
        World.Load();
        PhotonNetwork.JoinRoom("Alice", "Bob", "PINK_GUEST");
        Game.NewRun();
        Engine.Frame();
        // Setting Bob's steamID to the constant marks him even though his name does not match.
        World.Player("Bob").steamID = PinkName.SteamId;
        // With this font on Bob's tag, the tag uses "<3" instead of the heart character, as the
        // asserts below show.
        Tag("Bob").font = new TMP_FontAsset("Bob<3 ");
        // Each change is followed by just over a second of frames before asserting, which gives
        // the plug-in time to notice it.
        Engine.Run(1.1f);

        Assert.Equal("♥ PINK_GUEST ♥", Tag("PINK_GUEST").text);
        Assert.Equal("<3 Bob <3", Tag("Bob").text);
        Assert.Equal(new[] { "TrioMod Cœurs", "TrioMod Trace" }, Effects("Bob"));

        // Another ID unmarks Bob and removes his effects, while PINK_GUEST, matched by name, keeps
        // both of its own.
        World.Player("Bob").steamID = "76561198000000002";
        Engine.Run(1.1f);
        Assert.Equal("Bob", Tag("Bob").text);
        Assert.Empty(Effects("Bob"));
        Assert.Equal(2, Effects("PINK_GUEST").Length);
    }

    [Fact]
    public void YouGetTheTrailOnly_EffectsBuiltOnceRebuiltWhenGone_DroppedWhenThePlayerLeaves()
    {
        World.Load();
        PhotonNetwork.JoinRoom("pink_guest", "Alice", "Pink_Guest");
        Game.NewRun();
        Engine.Run(3.1f);

        Assert.Equal(new[] { "TrioMod Trace" }, Effects("pink_guest"));
        Assert.Equal(new[] { "TrioMod Cœurs", "TrioMod Trace" }, Effects("Pink_Guest"));
        // Destroying the first player's only effect is followed a second later by the trail being
        // present again, so a missing effect is rebuilt.
        Object.Destroy(World.Player("pink_guest").playerAvatarVisuals.GetComponentInChildren<ParticleSystem>().gameObject);
        Engine.Run(1.1f);
        Assert.Equal(new[] { "TrioMod Trace" }, Effects("pink_guest"));

        // Removing Pink_Guest's avatar empties the hearts collection while the other player's
        // trail entry stays. Chat no longer decorates that name.
        Object.Destroy(World.Player("Pink_Guest").gameObject);
        Engine.Run(1.1f);
        Assert.Equal(0, Count("hearts"));
        Assert.Equal(1, Count("trails"));
        Assert.Equal("\n\n<color=#FFFFFF><b>Pink_Guest:</b></color>\n", Nick("Pink_Guest"));
    }
}
