/*
 * Loads the plug-in from a config holding only a few user lines, then checks the whole startup.
 * The written file gains every section and default, and saved values are read back. The Harmony
 * patches owned by the plug-in's GUID must be exactly the seven listed. A new run must create one
 * runner object carrying the nine behaviours in the given order.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using TrioMod;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadWritesDefaultsReadsSavedValuesPatchesAndBuildsTheRunner()
    {
        // 500 is read back as 120 while 40 is kept as written, so an out-of-range saved value is
        // not taken as it stands.
        World.Load("[1. Vote Continuer]", "Durée du vote (secondes) = 500", "Pénalité argent (%) = 40");

        string cfg = File.ReadAllText(World.CfgPath);
        foreach (string section in new[] { "1. Vote Continuer", "2. Carte", "3. Noël", "4. Taille du joueur", "5. Nouveaux objets", "6. Fantômes", "7. Roue des tailles" })
            Assert.Contains("[" + section + "]", cfg);
        Assert.Contains("Quantité de neige = 60", cfg);
        Assert.Contains("Touche Continuer = Y", cfg);
        Assert.Equal(120f, Plugin.VoteDuration.Value);
        Assert.Equal(40, Plugin.VoteMoneyPenalty.Value);

        // Only patches whose owners include Plugin.Guid are counted. Names are sorted so the
        // comparison does not depend on the order Harmony reports patched methods.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid))
            .Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
        Assert.Equal(new[] { "MenuPlayerListed.Update", "PhysGrabCart.Start", "RunManager.ChangeLevel", "RunManager.ResetProgress",
            "StatsManager.RunStartStats", "TruckScreenText.ChatMessageSend", "WorldSpaceUIPlayerName.Update" }, patched);

        Game.NewRun();
        GameObject runner = Engine.Roots.Single(o => o.name == "TrioMod_Runner");
        // The names are compared in sequence, so adding the same behaviours to the runner in
        // another order also fails this test.
        Assert.Equal(new[] { "ContinueVote", "MapCounter", "PlayerSizeSync", "ItemHud", "GhostCards", "SizeWheel", "Snow", "SizeStats", "PinkName" },
            runner.GetComponents<MonoBehaviour>().Select(c => c.GetType().Name));
    }
}
