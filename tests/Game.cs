using System.Linq;
using AtmosphericOverhaul;
using AtmosphericOverhaul.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AtmosphericOverhaul.Tests
{
    /// <summary>The plug-in is loaded once for the run; each test starts its own round as the game does.</summary>
    public static class Game
    {
        static Game() { Round.LoadPlugin(); }

        public static Round Start(string planet = "20 Adamance", LevelWeatherType weather = LevelWeatherType.None, int seed = 1, bool? fullMoon = false)
        {
            var r = Round.Build(planet, weather, seed: seed);
            // The phase follows the days spent; step them until the moon is (or is not) full.
            for (int d = 0; d < 10; d++)
            {
                r.startOfRound.gameStats.daysSpent = d; r.startOfRound.Start();
                if (fullMoon == null || AtmosphereAndFX.isFullMoon == fullMoon) break;
            }
            r.Start();
            return r;
        }

        /// <summary>Runs n frames at the given time of day.</summary>
        public static Round Run(this Round r, float timeOfDay, int n = 30)
        {
            r.timeOfDay.normalizedTimeOfDay = timeOfDay;
            for (int i = 0; i < n; i++) r.Frame();
            return r;
        }

        public static T Post<T>(string volume) where T : UnityEngine.Rendering.VolumeComponent
        {
            Round.Find<UnityEngine.Rendering.Volume>(volume).sharedProfile.TryGet(out T component);
            return component;
        }

        public static void Near(float expected, float actual, float tolerance = 0.01f) => Assert.InRange(actual, expected - tolerance, expected + tolerance);
    }
}
