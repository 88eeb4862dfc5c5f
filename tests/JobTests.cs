/*
 * Checks each job of the plug-in end to end: a Game session is started (optionally on a named
 * planet, weather, seed or full moon), advanced with Run, given a point in the day and a frame
 * count, or with single Frame calls, and then the objects, volumes and settings that the patched
 * game methods touch are asserted. The reflection helpers and the Enemy and Mimic builders here
 * are reused by RuleTests. Engine state is static and shared between tests (Application fields,
 * the active scene, AtmosphereAndFX), so a test that changes it sets it back before it ends.
 */
using System.Linq;
using System.Reflection;
using AtmosphericOverhaul.Example;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Xunit;

namespace AtmosphericOverhaul.Tests
{
    /// <summary>One test for each job of the plug-in, driven through the game's patched methods.</summary>
    public class JobTests
    {
        /// <summary>
        /// Unit length, so SunDir * 260f is a point exactly 260 units from the camera; the halo
        /// test aims the camera, the floodlight and the wall along it.
        /// </summary>
        internal static readonly Vector3 SunDir = new Vector3(0.5f, 0.6f, 0.8f).normalized;

        /// <summary>
        /// GetType() gives the runtime type, and private fields declared on a base class are not
        /// found; a wrong name makes GetField return null, so the call throws and the test fails
        /// instead of silently doing nothing.
        /// </summary>
        internal static void SetPrivate(object target, string field, object value) => target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        /// <summary>
        /// The cast unboxes, so T must match the field's exact type; screamTimer is read as float,
        /// and asking for double would throw InvalidCastException.
        /// </summary>
        internal static T GetPrivate<T>(object target, string field) => (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        /// <summary>
        /// 14 distinct methods carry 19 prefixes and postfixes in all; StartOfRound.Start and
        /// FinishGeneratingNewLevelClientRpc each hold two postfixes, which accounts for two of the
        /// five patches beyond one per method.
        /// </summary>
        [Fact]
        public void Load_PatchesAllNineteenTargetsOnce()
        {
            Game.Start();
            var patched = Harmony.GetAllPatchedMethods().ToList();
            Assert.Equal(14, patched.Count);
            Assert.Equal(19, patched.Sum(m => Harmony.GetPatchInfo(m).Prefixes.Count + Harmony.GetPatchInfo(m).Postfixes.Count));
            Assert.Equal(2, Harmony.GetPatchInfo(AccessTools.Method(typeof(StartOfRound), "Start")).Postfixes.Count);
            Assert.Equal(2, Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")).Postfixes.Count);
        }

        [Fact]
        public void PostProcessing_FollowsDayNightAndScene()
        {
            var r = Game.Start("41 Experimentation").Run(0.3f);
            var postFx = Round.Find<Volume>("Bradano_PostFX");
            var exposure = Game.Post<Exposure>("Bradano_PostFX");
            Assert.Equal(1f, postFx.weight);
            Game.Near(0.12f, exposure.compensation.value);
            // Morning on Experimentation: the post volume is at full weight, with exposure 0.12
            // and sun intensity 12.4.
            Game.Near(12.4f, r.sun.intensity);
            // Desert noon: the captured colour (1, 0.95, 0.9) times the warm base and the desert tint.
            Game.Near(1.06f * 1.12f, r.sun.color.r);
            Game.Near(0.9f * 0.94f * 0.72f, r.sun.color.b);

            // Late in the day the exposure falls to -2.55, the sun drops to 0.28 and its colour
            // turns blue, with b above r.
            r.Run(0.9f);
            Game.Near(-2.55f, exposure.compensation.value);
            Game.Near(0.28f, r.sun.intensity);
            Assert.True(r.sun.color.b > r.sun.color.r);
            // Inside the factory the exposure compensation is forced to 0 whatever the time of
            // day.
            r.player.isInsideFactory = true;
            r.Run(0.9f, 1);
            Assert.Equal(0f, exposure.compensation.value);

            // Both objects are marked to survive LoadScene, so frames can still be driven in the
            // menu scene; they are destroyed by hand at the end because kept objects outlive later
            // scene loads.
            Object.DontDestroyOnLoad(r.player.gameObject); Object.DontDestroyOnLoad(r.startOfRound.gameObject);
            SceneManager.LoadScene("MainMenu");
            // Leaving the factory again means the zero weight and hidden halo checked below come
            // from the menu scene, not from the indoor rule.
            r.player.isInsideFactory = false;
            r.Run(0.3f, 1);
            Assert.Equal(0f, postFx.weight);
            Assert.Equal(0, Round.Shown("Bradano_SunHalo"));
            Object.Destroy(r.player.gameObject); Object.Destroy(r.startOfRound.gameObject);
        }

        [Fact]
        public void SunHaloAndGlare_FollowTheSunAndShipLights()
        {
            var r = Game.Start();
            var cam = r.player.gameplayCamera.transform;
            cam.rotation = Quaternion.LookRotation(SunDir, Vector3.up);
            var spot = new GameObject("ShipFloodlight").AddComponent<Light>();
            spot.range = 20f; spot.intensity = 100f;
            spot.transform.position = cam.position + SunDir * 10f; spot.transform.rotation = Quaternion.LookRotation(-SunDir, Vector3.up);
            r.Run(0.3f);
            var halo = Round.Find<Renderer>("Bradano_SunHalo").transform;
            // With only a directional light the halo sits 260 out, scaled 35 × 260 / 280.
            Game.Near(0f, (halo.position - (cam.position + SunDir * 260f)).magnitude);
            // 35 × 260 / 280 = 32.5.
            Game.Near(32.5f, halo.localScale.x);
            Assert.Equal(1, Round.Shown("Bradano_SunGlareStreak"));
            Assert.Equal(1, Round.Shown("Bradano_SpotGlareStreak"));

            // A 6-unit box centred 40 units along the sun line sits between camera and sun (the
            // stub ray hits it at about 37), which removes the sun streak; by 0.72 of the day the
            // halo is hidden as well.
            var wall = new GameObject("Cliff").AddComponent<BoxCollider>();
            wall.transform.position = cam.position + SunDir * 40f; wall.size = Vector3.one * 6f;
            r.Run(0.3f, 1);
            Assert.Equal(0, Round.Shown("Bradano_SunGlareStreak"));
            r.Run(0.72f, 1);
            Assert.Equal(0, Round.Shown("Bradano_SunHalo"));
        }

        [Fact]
        public void NightMoon_RisesAfterDusk()
        {
            // At 0.5 there is no moon; one frame at 0.6 creates it about 310 units from the
            // camera, with a texture in its unlit colour map.
            var r = Game.Start().Run(0.5f);
            Assert.Equal(0, Round.Shown("Bradano_NightMoon"));
            r.Run(0.6f, 1);
            var moon = Round.Find<Renderer>("Bradano_NightMoon");
            Assert.NotNull(moon);
            Game.Near(310f, (moon.transform.position - r.player.gameplayCamera.transform.position).magnitude, 0.1f);
            Assert.NotNull(moon.sharedMaterial.GetTexture("_UnlitColorMap"));
        }

        /// <summary>
        /// Builds a fresh EnemyType per entry, so boosting one entry's rarity cannot leak into
        /// another through a shared type.
        /// </summary>
        private static SpawnableEnemyWithRarity Spawn(string name, int rarity)
        {
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = name;
            return new SpawnableEnemyWithRarity { enemyType = type, rarity = rarity };
        }

        [Fact]
        public void FullMoonMonsters_RiseOnlyOnAFullMoon()
        {
            var r = Game.Start(fullMoon: true);
            // Only Flowerman and Girl are expected to rise; Centipede's 30 is asserted unchanged
            // every time.
            r.level.Enemies.AddRange(new[] { Spawn("Flowerman", 20), Spawn("Girl", 40), Spawn("Centipede", 30) });
            // Landing twice on the full moon boosts the level's own rarities once:
            // max(20 + 28, round(20 × 1.85)) = 48 and max(40 + 28, round(40 × 1.85)) = 74.
            r.roundManager.LoadNewLevel(1, r.level); r.roundManager.LoadNewLevel(1, r.level);
            Assert.Equal(new[] { 48, 74, 30 }, r.level.Enemies.Select(e => e.rarity));
            // The next day the moon is no longer full and the level has its own rarities back.
            r.startOfRound.gameStats.daysSpent++;
            r.roundManager.LoadNewLevel(1, r.level);
            Assert.Equal(new[] { 20, 40, 30 }, r.level.Enemies.Select(e => e.rarity));
        }

        [Fact]
        public void SceneScan_TunesFogSurfacesAndLightsOneSecondAfterTheChange()
        {
            // Setup for the one-time scan: an indoor fog volume overridden to 30, a quad with two
            // HDRP/Lit materials of different smoothness, a soft-shadow light parented under a
            // FireExit, and a free hard-shadow lamp with HD light data.
            var r = Game.Start(weather: LevelWeatherType.Rainy);
            var indoor = Round.Volumed<Fog>("IndoorFogVolume");
            indoor.meanFreePath.Override(30f);
            var ground = GameObject.CreatePrimitive(PrimitiveType.Quad).GetComponent<MeshRenderer>();
            ground.sharedMaterials = new[] { new Material(Shader.Find("HDRP/Lit")) { name = "Mud" }, new Material(Shader.Find("HDRP/Lit")) { name = "Rock" } };
            ground.sharedMaterials[0].SetFloat("_Smoothness", 0.3f); ground.sharedMaterials[1].SetFloat("_Smoothness", 0.6f);
            var exit = new GameObject("FireExit").AddComponent<EntranceTeleport>();
            var exitLight = new GameObject("ExitLamp").AddComponent<Light>();
            exitLight.transform.SetParent(exit.transform, false); exitLight.shadows = LightShadows.Soft;
            var lamp = new GameObject("Lamp").AddComponent<Light>();
            lamp.shadows = LightShadows.Hard;
            var lampData = lamp.gameObject.AddComponent<HDAdditionalLightData>();

            // Ten frames in, the outdoor fog still reads 40, so the scan has not run yet; fifteen
            // frames later it reads 52.8 (40 × 1.32), and both indoor fogs are scaled by a factor
            // between 0.76 and 1.28 of their 30 and 20.
            r.Run(0.3f, 10);
            Assert.Equal(40f, r.outdoorFog.meanFreePath.value);
            r.Run(0.3f, 15);
            Game.Near(52.8f, r.outdoorFog.meanFreePath.value);
            Assert.InRange(indoor.meanFreePath.value, 30f * 0.76f, 30f * 1.28f);
            Assert.InRange(r.roundManager.indoorFog.parameters.meanFreePath, 20f * 0.76f, 20f * 1.28f);
            // Each entry of sharedMaterials is tuned separately: 0.3 becomes 0.54 and 0.6 becomes
            // 0.76.
            Game.Near(0.54f, ground.sharedMaterials[0].GetFloat("_Smoothness"));
            Game.Near(0.76f, ground.sharedMaterials[1].GetFloat("_Smoothness"));
            // The light under the fire exit ends at z 0.22 with shadows off, while the free lamp
            // goes from hard to soft shadows with a 2048 resolution override.
            Game.Near(0.22f, exitLight.transform.position.z);
            Assert.Equal(LightShadows.None, exitLight.shadows);
            Assert.Equal(LightShadows.Soft, lamp.shadows);
            Assert.True(lampData.shadowResolution.useOverride);
            Assert.Equal(2048, lampData.shadowResolution.@override);

            // Running StartOfRound.Start again puts all three fog values back to what they were
            // before the scan.
            r.startOfRound.Start();
            Assert.Equal(40f, r.outdoorFog.meanFreePath.value);
            Assert.Equal(30f, indoor.meanFreePath.value);
            Assert.Equal(20f, r.roundManager.indoorFog.parameters.meanFreePath);
        }

        [Fact]
        public void Flashbang_ReplaysAsASlowFade()
        {
            // Setting the HUD's flashFilter to 1 stands in for the game's own flash; one frame
            // later the HUD value is zeroed and the plug-in's FlashFX volume takes over at full
            // weight, with exposure above 3.4.
            var r = Game.Start().Run(0.3f, 1);
            var flash = Round.Find<Volume>("Bradano_FlashFX");
            r.hud.flashFilter = 1f;
            r.Frame();
            Assert.Equal(0f, r.hud.flashFilter);
            Assert.Equal(1f, flash.weight);
            Assert.True(Game.Post<Exposure>("Bradano_FlashFX").compensation.value > 3.4f);
            // The HUD filter starts at 0.62 and already fell by one frame of its 3.6 s fade.
            Game.Near(Mathf.Pow(1f - 0.05f * 0.28f, 1.25f) * 0.62f, r.hud.flashbangScreenFilter.weight, 0.001f);
            // The HUD's colour filter must carry an override for the tint to apply.
            r.hud.flashbangScreenFilter.profile.TryGet(out ColorAdjustments adjust);
            Assert.True(adjust.colorFilter.overrideState);

            // After 20 s the flash has fallen to 0.28, so the weight is 2.5 × 0.28^1.35.
            r.Run(0.3f, 399);
            Assert.Equal(0f, r.hud.flashbangScreenFilter.weight);
            // 0.28^1.35 ≈ 0.179, so the weight is about 2.5 × 0.179 ≈ 0.45, within 0.02.
            Game.Near(2.5f * Mathf.Pow(0.28f, 1.35f), flash.weight, 0.02f);
            // 200 more frames finish the fade and leave the volume at zero weight.
            r.Run(0.3f, 200);
            Assert.Equal(0f, flash.weight);
        }

        [Fact]
        public void Flashlight_TurnsWarmWhite()
        {
            // The item is built without a game session, so this postfix needs nothing but the two
            // lights; both the bulb and its glow get the same warm white.
            var item = new GameObject("Flashlight").AddComponent<FlashlightItem>();
            item.flashlightBulb = item.gameObject.AddComponent<Light>(); item.flashlightBulbGlow = item.gameObject.AddComponent<Light>();
            item.SwitchFlashlight(true);
            Assert.Equal(new Color(1f, 0.94f, 0.84f, 1f), item.flashlightBulb.color);
            Assert.Equal(new Color(1f, 0.94f, 0.84f, 1f), item.flashlightBulbGlow.color);
        }

        /// <summary>
        /// Gives the enemy a child renderer named EyeLeft whose HDRP/Lit material has the given
        /// emissive colour on a white base, and returns that shared material so tests can check it
        /// was left untouched.
        /// </summary>
        internal static (T enemy, Renderer eye, Material shared) Enemy<T>(string type, Color emissive) where T : EnemyAI, new()
        {
            var enemy = new GameObject(type).AddComponent<T>();
            enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>(); enemy.enemyType.enemyName = type;
            var eye = new GameObject("EyeLeft").AddComponent<MeshRenderer>();
            eye.transform.SetParent(enemy.transform, false);
            var shared = new Material(Shader.Find("HDRP/Lit")) { name = "HeadMat" };
            shared.SetColor("_EmissiveColor", emissive); shared.SetColor("_BaseColor", Color.white);
            eye.sharedMaterial = shared;
            return (enemy, eye, shared);
        }

        [Fact]
        public void EyeGlow_PulsesOnACloneOfTheBrackensEyes()
        {
            Game.Start().Run(0.3f, 1);
            var (bracken, eye, shared) = Enemy<FlowermanAI>("Flowerman", Color.black);
            bracken.Update();
            Material glow = eye.sharedMaterial;
            // The glow runs on a clone named with the _EyeGlow suffix; the original shared
            // material stays black, so other renderers that use it are not lit.
            Assert.Equal("HeadMat_EyeGlow", glow.name);
            Assert.Equal(Color.black, shared.GetColor("_EmissiveColor"));
            // A dark eye on a white base glows (1, 0.96, 0.92), pulsing between 0.9 and 1.1 of 3.8.
            Color c = glow.GetColor("_EmissiveColor");
            Assert.InRange(c.r, 3.8f * 0.8f, 3.8f * 1.0f);
            Game.Near(0.96f, c.g / c.r);
        }

        /// <summary>
        /// Two frames set the shove sensitivity to 0.55; a unit push along x then moves the player
        /// 0.1 in one Update while nothing is in the way.
        /// </summary>
        [Fact]
        public void Shove_BoostsOnceAndPushesWhenClear()
        {
            var r = Game.Start();
            r.Frame(); r.Frame();
            Game.Near(0.55f, r.startOfRound.shoveSensitivity);
            SetPrivate(r.player, "playerPushForce", new Vector3(1f, 0f, 0f));
            Vector3 before = r.player.transform.position;
            r.player.Update();
            Game.Near(before.x + 0.1f, r.player.transform.position.x);

            // A 0.2-unit crate half a unit ahead and up blocks the push, so the position stays
            // exactly where it was.
            var crate = new GameObject("Crate").AddComponent<BoxCollider>();
            crate.transform.position = r.player.transform.position + new Vector3(0.5f, 0.5f, 0f); crate.size = Vector3.one * 0.2f;
            before = r.player.transform.position;
            r.player.Update();
            Assert.Equal(before, r.player.transform.position);
        }

        [Fact]
        public void Unfocused_ThrottlesAndRestoresTheFrameTarget()
        {
            var r = Game.Start().Run(0.3f, 1);
            var volumes = new[] { Round.Find<Volume>("Bradano_PostFX"), Round.Find<Volume>("Bradano_FlashFX") };
            // Losing focus drops the frame target from 60 to 15 and turns off both volumes and the
            // gameplay camera.
            Application.targetFrameRate = 60; Application.isFocused = false;
            r.Frame();
            Assert.Equal(15, Application.targetFrameRate);
            Assert.All(volumes, v => Assert.False(v.enabled));
            Assert.False(r.player.gameplayCamera.enabled);
            // A second unfocused frame must not store the throttled 15 as the value to restore, or
            // regaining focus would give back 15 instead of 60.
            r.Frame();
            Application.isFocused = true;
            r.Frame();
            Assert.Equal(60, Application.targetFrameRate);
            Assert.All(volumes, v => Assert.True(v.enabled));
            Assert.True(r.player.gameplayCamera.enabled);
        }

        [Fact]
        public void KiwiEgg_TimersAreExtended()
        {
            // The egg is built without a game session; Start scales a 4 s timer by 1.75 to 7.
            var kiwi = new GameObject("KiwiEgg").AddComponent<KiwiBabyItem>();
            SetPrivate(kiwi, "screamTimer", 4f);
            kiwi.Start();
            Game.Near(7f, GetPrivate<float>(kiwi, "screamTimer"));
            SetPrivate(kiwi, "screamTimer", 6f);
            // Update scales 6 the same way, to 10.5, while the timer is not yet counting; once
            // countingScreamTimer is set, the 6 is left as it is.
            kiwi.Update();
            Assert.Equal(10.5f, GetPrivate<float>(kiwi, "screamTimer"));
            SetPrivate(kiwi, "screamTimer", 6f); SetPrivate(kiwi, "countingScreamTimer", true);
            kiwi.Update();
            Assert.Equal(6f, GetPrivate<float>(kiwi, "screamTimer"));
        }

        /// <summary>
        /// Builds an owned mimic that has finished its vent animation, is not stunned and is
        /// already searching for players.
        /// </summary>
        internal static MaskedPlayerEnemy Mimic(Vector3 position, bool outside)
        {
            var mimic = new GameObject("MaskedPlayerEnemy").AddComponent<MaskedPlayerEnemy>();
            mimic.transform.position = position; mimic.isOutside = outside;
            mimic.IsOwner = true; mimic.ventAnimationFinished = true; mimic.stunNormalizedTimer = -1f; mimic.searchForPlayers.inProgress = true;
            return mimic;
        }

        /// <summary>
        /// An idle mimic inside, 60 along z, stops searching and heads to (0, -200, 10); one
        /// outside, 100 from the origin, heads for Vector3.zero; both stop their search.
        /// </summary>
        [Fact]
        public void IdleMimic_HeadsForTheEntranceOrTheShip()
        {
            Game.Start();
            var inside = Mimic(new Vector3(0f, -200f, 60f), false);
            inside.DoAIInterval();
            Assert.False(inside.searchForPlayers.inProgress);
            Assert.Equal(new Vector3(0f, -200f, 10f), inside.destination);
            var outside = Mimic(new Vector3(0f, 0f, 100f), true);
            outside.DoAIInterval();
            Assert.Equal(Vector3.zero, outside.destination);
            Assert.False(outside.searchForPlayers.inProgress);
        }

        [Fact]
        public void Aurora_FadesInOnASnowMoonNight()
        {
            // On Titan with seed 7 nothing shows at 0.5; one frame at 0.62 brings four aurora
            // bands and pushes the camera's far clip out to 1500.
            var r = Game.Start("8 Titan", seed: 7).Run(0.5f);
            Assert.Equal(0, Round.Shown("AuroraCustomBand_"));
            r.Run(0.62f, 1);
            Assert.Equal(4, Round.Shown("AuroraCustomBand_"));
            Assert.Equal(1500f, r.player.gameplayCamera.farClipPlane);
            // Half faded in at 0.62, each band pulsing between 0.6 and 1.0 of that.
            Assert.InRange(Round.Find<MeshRenderer>("AuroraCustomBand_0").sharedMaterial.GetColor("_UnlitColor").r, 0.3f, 0.5f);
        }

        [Fact]
        public void Fireflies_GlowAheadOfThePlayerOutOfTheWater()
        {
            // On Vow no fireflies show at 0.4; after 60 frames at 0.5 there are 18 of them, at
            // least one visibly lit, all between 5 and 26 units from the player.
            var r = Game.Start("56 Vow").Run(0.4f);
            Assert.Equal(0, Round.Shown("Firefly3D_"));
            r.Run(0.5f, 60);
            var flies = Object.FindObjectsOfType<MeshRenderer>().Where(m => m.gameObject.name.StartsWith("Firefly3D_")).ToList();
            Assert.Equal(18, flies.Count);
            Assert.Contains(flies, f => f.sharedMaterial.GetColor("_UnlitColor").a > 0.05f);
            Assert.All(flies, f => Assert.InRange((f.transform.position - r.player.transform.position).magnitude, 5f, 26f));

            // A fresh game is started so the underwater case begins with no flies already spawned.
            r = Game.Start("56 Vow");
            r.player.isUnderwater = true;
            r.Run(0.5f, 5);
            Assert.Equal(0, Round.Shown("Firefly3D_"));
        }

        [Fact]
        public void DesertDust_DriftsUntilEvening()
        {
            // Assurance shows 42 dust motes in the morning and none at 0.7; Experimentation shows
            // 24.
            var r = Game.Start("220 Assurance").Run(0.3f);
            Assert.Equal(42, Round.Shown("DesertDust3D_"));
            r.Run(0.7f, 1);
            Assert.Equal(0, Round.Shown("DesertDust3D_"));
            Game.Start("41 Experimentation").Run(0.3f);
            Assert.Equal(24, Round.Shown("DesertDust3D_"));
        }

        [Fact]
        public void Embers_BurstFromALandmineAndAgeOut()
        {
            // Detonating a mine at the player shows a burst of 84 + 55 = 139 embers; after 100
            // frames some but not all remain, and after 300 more none do.
            var r = Game.Start().Run(0.3f, 10);
            var mine = new GameObject("Landmine").AddComponent<Landmine>();
            mine.transform.position = r.player.transform.position;
            mine.Detonate();
            Assert.Equal(84 + 55, Round.Shown("ExpAsh_"));
            r.Run(0.3f, 100);
            Assert.InRange(Round.Shown("ExpAsh_"), 1, 139);
            r.Run(0.3f, 300);
            Assert.Equal(0, Round.Shown("ExpAsh_"));
        }

        [Fact]
        public void GiantPumpkin_IsNeverSpawned()
        {
            var r = Game.Start();
            // The random amount runs linearly from 2 to 6 in the stub, so an untouched curve
            // evaluates to 4 at 0.5.
            SpawnableOutsideObjectWithRarity Prop(string prefab)
            {
                var o = ScriptableObject.CreateInstance<SpawnableOutsideObject>();
                o.prefabToSpawn = new GameObject(prefab);
                return new SpawnableOutsideObjectWithRarity { spawnableObject = o, randomAmount = new AnimationCurve(new Keyframe(0, 2), new Keyframe(1, 6)) };
            }
            r.level.spawnableOutsideObjects = new[] { Prop("LargeRock"), Prop("GiantPumpkin") };
            // When the boosted-spawn index points at the pumpkin, it is cleared to -1 and the
            // pumpkin's curve is flattened to 0, while the rock keeps its 4.
            r.roundManager.increasedMapPropSpawnRateIndex = 1;
            r.roundManager.SetLevelObjectVariables();
            Assert.Equal(-1, r.roundManager.increasedMapPropSpawnRateIndex);
            Assert.Equal(0f, r.level.spawnableOutsideObjects[1].randomAmount.Evaluate(0.5f));
            Assert.Equal(4f, r.level.spawnableOutsideObjects[0].randomAmount.Evaluate(0.5f));

            // An index that points at the rock is left alone.
            r.roundManager.increasedMapPropSpawnRateIndex = 0;
            r.roundManager.SetLevelObjectVariables();
            Assert.Equal(0, r.roundManager.increasedMapPropSpawnRateIndex);
        }

        [Fact]
        public void LevelChange_HidesEffectsRestoresFogAndReclassifies()
        {
            // On Vow at 0.5, with fireflies, a burst of embers and fog tuned to 52.8,
            // StartOfRound.Start hides both effects and puts the fog back to 40.
            var r = Game.Start("56 Vow").Run(0.5f);
            Landmine.SpawnExplosion(r.player.transform.position);
            Assert.Equal(18, Round.Shown("Firefly3D_"));
            Assert.Equal(139, Round.Shown("ExpAsh_"));
            Game.Near(52.8f, r.outdoorFog.meanFreePath.value);

            r.startOfRound.Start();
            Assert.Equal(0, Round.Shown("Firefly3D_"));
            Assert.Equal(0, Round.Shown("ExpAsh_"));
            Assert.Equal(40f, r.outdoorFog.meanFreePath.value);

            r.Run(0.5f);
            Assert.Equal(18, Round.Shown("Firefly3D_"));
            // Renaming the level and finishing generation makes it a desert moon: the fireflies
            // are hidden and the fog reset at once, and the next frame brings the 24 dust motes
            // instead.
            r.level.PlanetName = r.level.sceneName = "41 Experimentation";
            r.roundManager.FinishGeneratingNewLevelClientRpc();
            Assert.Equal(0, Round.Shown("Firefly3D_"));
            Assert.Equal(40f, r.outdoorFog.meanFreePath.value);
            r.Run(0.5f, 1);
            Assert.Equal(24, Round.Shown("DesertDust3D_"));
            Assert.Equal(0, Round.Shown("Firefly3D_"));
        }
    }
}
