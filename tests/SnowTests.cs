/*
 * Checks the snow effect. When enabled, a particle system above the camera emits at the configured
 * rate outdoors, stops when the player moves under a roof at x 12, and resumes back outside. It is
 * still emitting after a level change. With the option off, no snow object exists.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class SnowTests
{
    /// <summary>
    /// SingleOrDefault returns null when no snow object exists, which the disabled test relies on.
    /// It throws if two snow objects are created.
    /// </summary>
    static ParticleSystem Snow() =>
        Engine.Roots.Where(o => o.name == "TrioMod Neige").Select(o => o.GetComponent<ParticleSystem>()).SingleOrDefault();

    [Fact]
    public void SnowFallsOverTheCameraOutdoorsStopsUnderARoofAndComesBackAfterALoad()
    {
        World.Load("[3. Noël]", "Quantité de neige = 150");
        Game.NewRun();
        Engine.Run(1f);
        Assert.True(Snow().isEmitting);
        // The emission rate is the configured snow quantity of 150 rather than the default of 60.
        Assert.Equal(150f, Snow().emission.rateOverTime.constant);
        Assert.True(Snow().transform.position.y > Camera.main.transform.position.y);

        Game.Go(new Vector3(12f, 0f, 0f));
        Engine.Run(1f);
        Assert.False(Snow().isEmitting);
        Game.Go(Vector3.zero);
        Engine.Run(1f);
        Assert.True(Snow().isEmitting);

        // Emission is checked again after a level change, since a load must bring the snow back.
        RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
        Engine.Run(1f);
        Assert.True(Snow().isEmitting);
    }

    [Fact]
    public void NoSnowWhenDisabled()
    {
        World.Load("[3. Noël]", "Neige dehors = false");
        Game.NewRun();
        Engine.Run(1f);
        Assert.Null(Snow());
    }
}
