/*
 * Checks the rules behind the jobs rather than the jobs themselves: the ten-day moon phase, which
 * planets get which particles, how wet weather, eclipse and storm gate effects, how fog is clamped
 * and restored, when an explosion leaves embers, how eye colours are normalised, and when an idle
 * mimic stays put. It drives the same Game session and the same helpers as JobTests.
 */
using System.Collections.Generic;
using System.Linq;
using AtmosphericOverhaul.Example;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace AtmosphericOverhaul.Tests
{
    /// <summary>The rules the jobs rest on: moon phase, planet classes, weather gates, fog, embers, eyes and mimics.</summary>
    public class RuleTests
    {
        [Fact]
        public void MoonPhase_WalksTheTenDayCycle()
        {
            // Each day from 0 to 9 is set by hand and StartOfRound.Start is run again to rebuild
            // the moon texture, whose lit pixels are then counted.
            var r = Game.Start(fullMoon: null).Run(0.6f, 1);
            var moon = Round.Find<Renderer>("Bradano_NightMoon").sharedMaterial;
            var lit = new List<int>();
            int full = -1;
            for (int d = 0; d < 10; d++)
            {
                r.startOfRound.gameStats.daysSpent = d; r.startOfRound.Start();
                lit.Add(Round.LitPixels((Texture2D)moon.GetTexture("_UnlitColorMap")));
                // Exactly one of the ten days may be the full moon.
                if (AtmosphereAndFX.isFullMoon) { Assert.Equal(-1, full); full = d; }
            }
            Assert.NotEqual(-1, full);
            // From the full moon the disc wanes for five days, then waxes back.
            for (int k = 0; k < 5; k++)
            {
                Assert.True(lit[(full + k) % 10] > lit[(full + k + 1) % 10]);
                Assert.True(lit[(full + 5 + k) % 10] < lit[(full + 6 + k) % 10]);
            }
            // The cycle is symmetric: the day after the full moon is as lit as the day before it.
            Assert.Equal(lit[(full + 1) % 10], lit[(full + 9) % 10]);

            // A full-moon night is brighter than the ordinary 0.9 night in JobTests: exposure
            // -2.75 against -2.55, and sun 0.55 against 0.28.
            r = Game.Start(fullMoon: true).Run(0.9f);
            Game.Near(-2.75f, Game.Post<Exposure>("Bradano_PostFX").compensation.value);
            Game.Near(0.55f, r.sun.intensity);
        }

        /// <summary>
        /// The last three numbers are the expected aurora bands, fireflies and dust motes after 40
        /// frames at 0.6; Titan shows an aurora with seed 7 but not with seed 8, and Liquidation
        /// and Gordion get none of these effects.
        /// </summary>
        [Theory]
        [InlineData("8 Titan", 7, 4, 0, 0)]
        [InlineData("8 Titan", 8, 0, 0, 0)]
        [InlineData("56 Vow", 1, 0, 18, 0)]
        [InlineData("41 Experimentation", 1, 0, 0, 24)]
        [InlineData("44 Liquidation", 1, 0, 0, 0)]
        [InlineData("71 Gordion", 1, 0, 0, 0)]
        public void PlanetClass_GetsOnlyItsOwnEffects(string planet, int seed, int aurora, int fireflies, int dust)
        {
            Game.Start(planet, seed: seed).Run(0.6f, 40);
            Assert.Equal(aurora, Round.Shown("AuroraCustomBand_"));
            Assert.Equal(fireflies, Round.Shown("Firefly3D_"));
            Assert.Equal(dust, Round.Shown("DesertDust3D_"));
        }

        [Fact]
        public void CompanyMoon_ShowsNoSunHalo()
        {
            Game.Start("71 Gordion").Run(0.3f);
            Assert.Equal(0, Round.Shown("Bradano_SunHalo"));
        }

        [Fact]
        public void WetWeather_StopsMotesAndEmbersOutdoorsOnly()
        {
            // Rain outdoors removes the desert dust and a blast leaves no embers; the same blast
            // inside the factory gives the full 139.
            var r = Game.Start("41 Experimentation", LevelWeatherType.Rainy).Run(0.3f);
            Assert.Equal(0, Round.Shown("DesertDust3D_"));
            Landmine.SpawnExplosion(r.player.transform.position);
            Assert.Equal(0, Round.Shown("ExpAsh_"));
            r.player.isInsideFactory = true;
            Landmine.SpawnExplosion(r.player.transform.position);
            Assert.Equal(139, Round.Shown("ExpAsh_"));
        }

        [Fact]
        public void Eclipse_KeepsTheSunColourHidesSkyAndThickensDust()
        {
            // Under an eclipse the sun keeps its captured colour instead of the desert tint, the
            // halo is hidden, the dust thickens from 24 to 75, and no moon shows at 0.65.
            var r = Game.Start("41 Experimentation", LevelWeatherType.Eclipsed).Run(0.3f);
            Assert.Equal(new Color(1f, 0.95f, 0.9f), r.sun.color);
            Assert.Equal(0, Round.Shown("Bradano_SunHalo"));
            Assert.Equal(75, Round.Shown("DesertDust3D_"));
            r.Run(0.65f, 1);
            Assert.Equal(0, Round.Shown("Bradano_NightMoon"));
        }

        [Fact]
        public void Storm_HidesFireflies()
        {
            // The level's own storm counts where the time of day reports no weather.
            var r = Game.Start("56 Vow", LevelWeatherType.Stormy);
            r.timeOfDay.currentLevelWeather = LevelWeatherType.None;
            r.Run(0.5f);
            Assert.Equal(0, Round.Shown("Firefly3D_"));
        }

        [Fact]
        public void Fog_ClampsKeepsSnowMoonsAndRestoresWithoutCompounding()
        {
            var r = Game.Start();
            // A value set without Override stays at 30; overridden values are pulled into range:
            // 10 up to 18, 200 down to 95, 2 up to 8, and the RoundManager's 100 down to 85.
            var thick = Round.Volumed<Fog>("Outdoor Haze"); thick.meanFreePath.Override(10f);
            var deep = Round.Volumed<Fog>("IndoorDeep"); deep.meanFreePath.Override(200f);
            var shallow = Round.Volumed<Fog>("IndoorShallow"); shallow.meanFreePath.Override(2f);
            var unset = Round.Volumed<Fog>("Outdoor Unset"); unset.meanFreePath.value = 30f;
            r.roundManager.indoorFog.parameters.meanFreePath = 100f;
            // Repeating the tuning after a restore gives the same numbers, so each round starts
            // from the original values rather than the tuned ones.
            for (int round = 0; round < 2; round++)
            {
                r.Run(0.3f);
                Assert.Equal(18f, thick.meanFreePath.value);
                Assert.Equal(95f, deep.meanFreePath.value);
                Assert.Equal(8f, shallow.meanFreePath.value);
                Assert.Equal(30f, unset.meanFreePath.value);
                Assert.Equal(85f, r.roundManager.indoorFog.parameters.meanFreePath);
                Game.Near(52.8f, r.outdoorFog.meanFreePath.value);
                r.startOfRound.Start();
            }
            r.Run(0.3f);
            // With the outdoor fog destroyed, Start must still finish; the destroyed component
            // keeps its tuned 52.8.
            Object.Destroy(r.outdoorFog);
            r.startOfRound.Start();
            Game.Near(52.8f, r.outdoorFog.meanFreePath.value);

            // On Titan, a snow moon, the outdoor fog stays at 40, while the indoor fog is still
            // changed.
            r = Game.Start("8 Titan").Run(0.3f);
            Assert.Equal(40f, r.outdoorFog.meanFreePath.value);
            Assert.NotEqual(20f, r.roundManager.indoorFog.parameters.meanFreePath);
        }

        [Fact]
        public void Embers_DropRepeatsAndSkipHarmlessOrDistantBlasts()
        {
            var r = Game.Start().Run(0.3f, 10);
            Vector3 p = r.player.transform.position;
            // None of these leave embers: a blast with zero damage, a stun grenade, a rocket 50
            // away, and a blast 55 away next to a RadMech spawned 60 away.
            Landmine.SpawnExplosion(p, 0f, 0f, 0);
            Landmine.SpawnExplosion(p, overridePrefab: new GameObject("StunGrenadeExplosion"));
            Landmine.SpawnExplosion(p + new Vector3(50f, 0f, 0f), overridePrefab: new GameObject("RocketExplosion"));
            var mech = new GameObject("RadMech").AddComponent<RadMechAI>();
            mech.transform.position = p + new Vector3(60f, 0f, 0f);
            r.roundManager.SpawnedEnemies.Add(mech);
            Landmine.SpawnExplosion(p + new Vector3(55f, 0f, 0f));
            Assert.Equal(0, Round.Shown("ExpAsh_"));

            Landmine.SpawnExplosion(p);
            // A second blast one unit from the first is dropped as a repeat; one three units away
            // adds a smaller burst of 52 + 34.
            Landmine.SpawnExplosion(p + new Vector3(1f, 0f, 0f));
            Assert.Equal(139, Round.Shown("ExpAsh_"));
            Landmine.SpawnExplosion(p + new Vector3(3f, 0f, 0f));
            Assert.Equal(139 + 52 + 34, Round.Shown("ExpAsh_"));
            // Two more full bursts run past the 450 slots; reused live slots are shown once.
            for (int i = 0; i < 2; i++) { r.Run(0.3f, 10); Landmine.SpawnExplosion(p); }
            Assert.Equal(450, Round.Shown("ExpAsh_"));
            r.Run(0.3f, 400);
            Assert.Equal(0, Round.Shown("ExpAsh_"));
        }

        /// <summary>
        /// The puma's (0.4, 0.2, 0.1) keeps its hue as ratios 0.5 and 0.25 to red; the clone is
        /// made once and reused on later updates, and a dead enemy's glow goes to zero.
        /// </summary>
        [Fact]
        public void EyeGlow_NormalisesColoursDarkensTheDeadAndSkipsOthers()
        {
            Game.Start().Run(0.3f, 1);
            var (puma, pumaEye, _) = JobTests.Enemy<EnemyAI>("Puma", new Color(0.4f, 0.2f, 0.1f));
            puma.Update(); puma.Update();
            Material glow = pumaEye.sharedMaterial;
            puma.Update();
            Assert.Same(glow, pumaEye.sharedMaterial);
            Color c = glow.GetColor("_EmissiveColor");
            Game.Near(0.5f, c.g / c.r); Game.Near(0.25f, c.b / c.r);
            puma.isEnemyDead = true;
            puma.Update();
            Assert.Equal(0f, glow.GetColor("_EmissiveColor").maxColorComponent);

            // A black Feiopar eye gets an amber glow with ratios 0.78 and 0.22; a Centipede keeps
            // its shared material, untouched.
            var (amber, amberEye, _) = JobTests.Enemy<EnemyAI>("Feiopar", Color.black);
            amber.Update();
            Color a = amberEye.sharedMaterial.GetColor("_EmissiveColor");
            Game.Near(0.78f, a.g / a.r); Game.Near(0.22f, a.b / a.r);

            var (other, otherEye, shared) = JobTests.Enemy<EnemyAI>("Centipede", Color.black);
            other.Update();
            Assert.Same(shared, otherEye.sharedMaterial);
        }

        [Fact]
        public void IdleMimic_StaysWhenAPlayerIsNearOrTheShipIsClose()
        {
            var r = Game.Start();
            // A player inside the factory 15 units from the mimic keeps it searching, and its
            // destination stays at zero.
            r.player.isInsideFactory = true; r.player.transform.position = new Vector3(0f, -200f, 45f);
            var inside = JobTests.Mimic(new Vector3(0f, -200f, 60f), false);
            inside.DoAIInterval();
            Assert.True(inside.searchForPlayers.inProgress);
            Assert.Equal(Vector3.zero, inside.destination);

            // An outside mimic 20 from the ship keeps the destination it already had.
            var nearShip = JobTests.Mimic(new Vector3(0f, 0f, 20f), true);
            nearShip.destination = new Vector3(5f, 0f, 5f);
            nearShip.DoAIInterval();
            Assert.Equal(new Vector3(5f, 0f, 5f), nearShip.destination);
        }
    }
}
