/*
 * Drives the map counter through opening and closing the map. While the map is active, the screen
 * shows how many valuables are unscanned and the found value against the level total, and
 * discoveries move items from one to the other. Closing the map clears every label. Other tests
 * cover a discovered valuable that is later destroyed, a level change resetting the found sum, and
 * the config switch that turns the counter off.
 */
using UnityEngine;
using Xunit;

public class MapCounterTests
{
    /// <summary>
    /// Labels are only drawn after frames run, so the map is set active and one second is run
    /// before the screen is read.
    /// </summary>
    static void OpenMap()
    {
        Map.Instance.Active = true;
        Engine.Run(1f);
    }

    [Fact]
    public void OpenMapShowsUnscannedCountAndFoundValue()
    {
        World.Load();
        Game.NewRun();
        OpenMap();
        Assert.Contains("6 objets pas encore scannés / 6", World.Screen);
        Assert.Contains("Valeur trouvée : $0 / $7.1k", World.Screen);

        Game.Discover(2);
        Engine.Run(1f);
        Assert.Contains("4 objets pas encore scannés / 6", World.Screen);
        Assert.Contains("Valeur trouvée : $1.7k / $7.1k", World.Screen);

        // The four remaining discoveries leave none unscanned, and the count line is replaced by
        // the all-found message with the total of 6.
        Game.Discover(4);
        Engine.Run(1f);
        Assert.Contains("Tous les objets ont été trouvés ! (6)", World.Screen);

        Map.Instance.Active = false;
        Engine.Run(1f);
        Assert.Empty(Engine.Labels);
    }

    [Fact]
    public void FoundValuableThatIsDestroyedStillCountsAndALoadClearsTheSums()
    {
        World.Load();
        Game.NewRun();
        OpenMap();
        ValuableObject first = ValuableDirector.instance.valuableList[0];
        first.Discover(ValuableDiscoverGraphic.State.Discover);
        Engine.Run(1f);
        // Destroying the discovered valuable lowers the item count from 6 to 5. Its $450 stays in
        // the found sum, and the $7.1k total still includes it.
        Object.Destroy(first.gameObject);
        Engine.Run(1f);
        Assert.Contains("5 objets pas encore scannés / 5", World.Screen);
        Assert.Contains("Valeur trouvée : $450 / $7.1k", World.Screen);

        // After a level change the found sum is back to $0 while the total shown is again $7.1k.
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
        OpenMap();
        Assert.Contains("Valeur trouvée : $0 / $7.1k", World.Screen);
    }

    [Fact]
    public void DisabledCounterDrawsNothing()
    {
        World.Load("[2. Carte]", "Compteur des objets non scannés = false");
        Game.NewRun();
        OpenMap();
        Assert.Empty(Engine.Labels);
    }
}
