/*
 * Changes how a game level looks and a few enemy and item behaviours through Harmony patches that
 * share static state in one class. The local player's LateUpdate drives everything visual: it
 * calls SetupOnce to lazily build two global HDRP post-processing volumes and additive billboard
 * quads for a sun halo, glare streaks and a procedurally drawn moon, then sets exposure, indirect
 * lighting, the main directional light and billboard placement from normalized time of day,
 * weather and moon phase. After each scene change, OnSceneChanged restores saved fog and material
 * values and clears cached lights, and ScanSceneOnce runs again about one second later to re-find
 * lights, wet materials and fog. The HUD patches take over the game's flash filter so the flash
 * volume can fade it out slowly. The remaining patches stand alone: flashlight colour, glowing
 * enemy eyes, shove strength, frame-rate throttling while unfocused, kiwi timers, idle mimic
 * routing and full-moon spawn weights.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using GameNetcodeStuff;
using HarmonyLib;

namespace AtmosphericOverhaul
{
    /// <summary>
    /// Has only static members, so every patch method reads and writes one shared set of fields for
    /// the whole process.
    /// </summary>
    public class AtmosphereAndFX
    {
        /// <summary>
        /// Main global volume, created once by SetupOnce and kept across scene loads. Its weight is
        /// 1 during gameplay and 0 in menus.
        /// </summary>
        private static Volume vol;
        /// <summary>
        /// Flash volume with a higher priority than vol and weight 0 until a flash starts. Its
        /// bloom and exposure overrides are rewritten each frame while it is active.
        /// </summary>
        private static Volume flashVol;
        private static Bloom flashBloom;
        private static Exposure flashExp;
        
        /// <summary>
        /// smoothFlash goes to 1 when a flash is caught and then decays slowly; flashPeak moves
        /// toward 1 while smoothFlash is above 0.001; vanillaFlash separately fades the game's own
        /// screen filter.
        /// </summary>
        private static float smoothFlash = 0f;
        private static float flashPeak = 0f;
        private static float vanillaFlash = 0f;

        /// <summary>
        /// Components of vol's profile. OnLateUpdate overrides them every gameplay frame.
        /// </summary>
        private static Exposure exp;
        private static IndirectLightingController indirect;
        /// <summary>
        /// Billboard quads and their materials. They are created inactive and turned on only when
        /// OnLateUpdate decides they are visible.
        /// </summary>
        private static GameObject sunHalo;
        private static GameObject sunStreak;
        private static GameObject spotStreak;
        private static GameObject nightMoon;
        private static Material sunHaloMat, sunStreakMat, spotStreakMat, nightMoonMat;
        /// <summary>
        /// Six slots, indexed 0 to 5, where 5 is the full moon. currentMoonPhaseIndex stays -1
        /// until a phase is first computed.
        /// </summary>
        private static List<Texture2D> moonPhaseTextures;
        private static int currentMoonPhaseIndex = -1;
        public static bool isFullMoon = false;
        /// <summary>
        /// Cleared on every scene change and found again by ScanSceneOnce: a renderer whose object
        /// name contains "sun", and the brightest directional light.
        /// </summary>
        private static Renderer skySun;
        private static Light mainDirLight;
        
        /// <summary>
        /// Fallback bearing for the moon's arc. It is replaced once per scene by the live sun
        /// direction captured before normalized time 0.35.
        /// </summary>
        private static Vector3 morningSunExactDir = new Vector3(0.5f, 0.25f, 0.8f).normalized;
        private static bool morningSunCaptured = false;

        private static bool sceneScanned = false;
        private static bool cachedIsDesert, cachedIsSnow, cachedIsCompany;
        /// <summary>
        /// Bright, long-range point lights collected by the scan. They are the candidates for the
        /// spotlight glare streak.
        /// </summary>
        private static readonly List<Light> ShipSpotLights = new List<Light>();
        /// <summary>
        /// Pre-change values, kept so OnSceneChanged and BoostFullMoonMonsters can put shared
        /// assets back before the next level changes them again.
        /// </summary>
        private static readonly Dictionary<Fog, float> OrigFogValues = new Dictionary<Fog, float>();
        private static readonly Dictionary<Material, float> OrigSmoothness = new Dictionary<Material, float>();
        private static readonly Dictionary<SpawnableEnemyWithRarity, int> OrigRarities = new Dictionary<SpawnableEnemyWithRarity, int>();
        /// <summary>
        /// A negative value means no indoor fog value is saved.
        /// </summary>
        private static float origIndoorMeanFreePath = -1f;
        /// <summary>
        /// nextScanTick holds back ScanSceneOnce until this game time.
        /// </summary>
        private static float origDirIntensity = 1f, nextScanTick = 0f;
        private static Color origDirColor = Color.white;

        /// <summary>
        /// -1 until the game's shove sensitivity is first captured, so the boost always multiplies
        /// the captured value and never its own result.
        /// </summary>
        private static float baseShoveSens = -1f;
        /// <summary>
        /// Frame rate to restore when focus returns. It is written on the first unfocused frame.
        /// </summary>
        private static int savedTargetFps = -2;
        private static bool wasUnfocused = false;

        /// <summary>
        /// Reflection handles for private game fields. Each is null if the field does not exist,
        /// and the patches that use them check for that first.
        /// </summary>
        private static FieldInfo pushForceField = typeof(PlayerControllerB).GetField("playerPushForce", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo kiwiScreamTimerField = typeof(KiwiBabyItem).GetField("screamTimer", BindingFlags.NonPublic | BindingFlags.Instance);
        private static FieldInfo kiwiCountingField = typeof(KiwiBabyItem).GetField("countingScreamTimer", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Puts back every per-level value this class changed and drops cached scene references, so
        /// the next scan starts fresh.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
        private static void OnSceneChanged()
        {
            // Entries whose Fog component was destroyed with its scene compare equal to null under
            // Unity's rules and are skipped.
            foreach (var kvp in OrigFogValues)
            {
                if (kvp.Key != null) kvp.Key.meanFreePath.value = kvp.Value;
            }
            OrigFogValues.Clear();
            // Wet smoothness is put back the same way, so a dry level sees the material's own value.
            foreach (var kvp in OrigSmoothness) { if (kvp.Key != null) kvp.Key.SetFloat("_Smoothness", kvp.Value); }
            OrigSmoothness.Clear();

            // Restores the indoor fog only if a value was saved; the -1 marker then re-arms the
            // save for the next level.
            if (origIndoorMeanFreePath > 0 && RoundManager.Instance?.indoorFog != null)
                RoundManager.Instance.indoorFog.parameters.meanFreePath = origIndoorMeanFreePath;
            origIndoorMeanFreePath = -1f;

            // The rescan waits one second of game time so that it sees the newly loaded level's
            // objects.
            skySun = null; mainDirLight = null;
            morningSunCaptured = false;
            ShipSpotLights.Clear();
            sceneScanned = false; nextScanTick = Time.time + 1f;

            // Save file, planet or days spent may have changed, so the phase and moon texture are
            // recomputed.
            UpdateLunarCycleForSave();
        }

        /// <summary>
        /// Builds an inactive quad with a generated greyscale alpha texture and an HDRP unlit
        /// transparent material, and returns the material through outMat so its colour can be
        /// changed later. Red, green, blue and alpha all equal the same mask value, so the HDR
        /// _UnlitColor alone sets hue and brightness.
        /// </summary>
        private static GameObject CreateBillboard(string name, int w, int h, bool horizontalStreak, Color hdrColor, int queue, out Material outMat)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = name;
            UnityEngine.Object.DontDestroyOnLoad(go);
            // The collider is removed so the sun and spot raycasts in OnLateUpdate do not hit the
            // billboard itself.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            // nx and ny run from 0 at the texture centre to 1 at its edge. For a 64-wide texture,
            // cx is 31.5, so x = 0 gives nx = 1.
            float cx = (w - 1) * 0.5f, cy = (h - 1) * 0.5f;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float nx = Mathf.Abs(x - cx) / cx, ny = Mathf.Abs(y - cy) / cy;
                    float a = 0f;
                    if (horizontalStreak)
                    {
                        // Streak shape: a separable falloff that is steeper vertically. At the
                        // centre a = 0.65; at nx = 0.5 and ny = 0 it is 0.5^3.2 × 0.65, about
                        // 0.071.
                        if (nx < 0.96f && ny < 0.92f) a = Mathf.Pow(1f - nx, 3.2f) * Mathf.Pow(1f - ny, 4.5f) * 0.65f;
                    }
                    else
                    {
                        // Radial glow: fd reaches 1 at the 0.96 rim. The term (0.34 - fd) × 8
                        // saturates at fd ≤ 0.215 and forms a solid core; at fd = 0.5 only the
                        // soft tail remains, about 0.034.
                        float dist = Mathf.Sqrt(nx*nx + ny*ny);
                        if (dist < 0.96f)
                        {
                            float fd = dist / 0.96f;
                            a = Mathf.Clamp01(Mathf.Pow(1f - fd, 4.5f) * 0.78f + Mathf.Clamp01((0.34f - fd) * 8f));
                        }
                    }
                    // Near-zero alpha is written as fully clear so the quad's corners add nothing.
                    tex.SetPixel(x, y, a <= 0.001f ? Color.clear : new Color(a, a, a, a));
                }
            }
            tex.Apply();
            outMat = new Material(Shader.Find("HDRP/Unlit"));
            outMat.SetTexture("_UnlitColorMap", tex);
            outMat.SetColor("_UnlitColor", hdrColor);
            // Surface type 1 makes the material transparent. ValidateMaterial then sets the HDRP
            // keywords and passes to match the float properties just written.
            outMat.SetFloat("_SurfaceType", 1.0f); outMat.SetFloat("_BlendMode", 1.0f);
            HDMaterial.ValidateMaterial(outMat);
            // Queues 3100 to 3102 order the halo and streaks among transparents; the moon uses
            // 3095, so it is drawn before them.
            outMat.renderQueue = queue;
            MeshRenderer r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = outMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            go.SetActive(false); return go;
        }

        /// <summary>
        /// Draws one moon phase into a 256×256 texture in two passes. The first stores the lit-disc
        /// coverage per pixel; the second adds surface shading, limb darkening and a glow that
        /// spreads from lit pixels. Index 5 skips the terminator and lights the whole disc.
        /// </summary>
        private static Texture2D BuildMoonPhaseTexture(int phaseIndex)
        {
            int size = 256;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            float phaseFrac = new float[] { -0.58f, -0.26f, 0f, 0.32f, 0.65f, 1f }[Mathf.Clamp(phaseIndex, 0, 5)];
            bool isFull = (phaseIndex == 5);
            // The disc radius is 0.44 in coordinates that span -1 to 1 across the texture. The x
            // coordinate also uses cy because the texture is square.
            float cy = (size - 1) * 0.5f, r = 0.44f;
            float[,] weights = new float[size, size];
            for (int y = 0; y < size; y++)
            {
                float ny = (y - cy) / cy;
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - cy) / cy; float d = Mathf.Sqrt(nx*nx + ny*ny);
                    if (d >= r) { weights[x, y] = 0f; continue; }
                    // Anti-aliases the disc rim over a width of 0.018.
                    float edge = Mathf.Clamp01((r - d) / 0.018f);
                    float illum = 1f;
                    if (!isFull)
                    {
                        // lim is half the disc's chord width on this row. term places the
                        // terminator: phaseFrac -1 puts it at +lim, 0 at the centre and 1 at -lim.
                        // For -0.58 it sits at 0.58·lim, so only the right-hand 21% of each chord
                        // is lit. Light ramps in over 0.032 to the right of it.
                        float lim = Mathf.Sqrt(Mathf.Max(0f, r*r - ny*ny));
                        float term = -lim + (lim * 2f) * (1f - (phaseFrac + 1f) * 0.5f);
                        illum = Mathf.Clamp01((nx - term) / 0.032f);
                    }
                    weights[x, y] = edge * illum;
                }
            }
            // Five fixed dark patches. Each lowers mare by up to 0.24 at its centre, with a
            // quadratic fade to its radius.
            Vector2[] craterCenters = { new Vector2(-0.14f, 0.12f), new Vector2(0.08f, 0.16f), new Vector2(0.18f, -0.02f), new Vector2(-0.06f, -0.14f), new Vector2(-0.22f, -0.04f) };
            float[] craterRads = { 0.16f, 0.13f, 0.11f, 0.14f, 0.10f };
            for (int y = 0; y < size; y++)
            {
                float ny = (y - cy) / cy;
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - cy) / cy; float d = Mathf.Sqrt(nx*nx + ny*ny);
                    // Pixels beyond 0.96 stay clear. Between the disc edge and 0.96 only the
                    // fill-in glow can show.
                    if (d >= 0.96f) { tex.SetPixel(x, y, Color.clear); continue; }
                    float w = weights[x, y], snx = nx / r, sny = ny / r, mare = 1f;
                    for (int i = 0; i < craterCenters.Length; i++)
                    {
                        float cd = Vector2.Distance(new Vector2(nx, ny), craterCenters[i]);
                        if (cd < craterRads[i]) { float cf = 1f - cd / craterRads[i]; mare -= cf*cf*0.24f; }
                    }
                    // Three Perlin octaves at rising frequencies are multiplied with the patch
                    // term. The product is clamped to 0.52–1.05 so the surface never goes too
                    // dark.
                    float n1 = Mathf.PerlinNoise(snx*2.6f+3.1f, sny*2.6f+7.4f), n2 = Mathf.PerlinNoise(snx*6.5f+11.2f, sny*6.5f+5.8f), n3 = Mathf.PerlinNoise(snx*16.0f+19.7f, sny*16.0f+2.3f);
                    float texMul = Mathf.Clamp(mare * Mathf.Lerp(0.82f,1.04f,n1) * Mathf.Lerp(0.84f,1.06f,Mathf.Abs(n2-0.5f)*2f) * Mathf.Lerp(0.92f,1.04f,n3), 0.52f, 1.05f);
                    // Limb darkening: 1 at the centre, easing to 0.78 at the rim.
                    float falloff = Mathf.Lerp(1f, 0.78f, Mathf.Pow(Mathf.Clamp01(d / r), 1.6f));
                    float fillIn = 0f;
                    // Pixels with almost no coverage look for a strongly lit pixel within ±18
                    // pixels, sampling every third offset. nd is the nearest hit's distance
                    // divided by 18. A hit 9 pixels straight away gives nd = 0.5 and a fill-in of
                    // 0.5^2.15 × 0.26, about 0.059; a full moon uses 0.38 instead of 0.26.
                    if (w <= 0.01f)
                    {
                        float nd = 1f;
                        for (int oy = -18; oy <= 18; oy += 3)
                        {
                            int cy2 = y+oy; if (cy2<0||cy2>=size) continue;
                            for (int ox = -18; ox <= 18; ox += 3)
                            {
                                int cx2 = x+ox; if (cx2<0||cx2>=size) continue;
                                if (weights[cx2,cy2] > 0.35f) { float df = Mathf.Sqrt(ox*ox+oy*oy)/18f; if (df<nd) nd=df; }
                            }
                        }
                        if (nd < 1f) fillIn = Mathf.Pow(1f - nd, 2.15f) * (isFull ? 0.38f : 0.26f);
                    }
                    float outA = Mathf.Clamp01(w*texMul*falloff + fillIn);
                    tex.SetPixel(x, y, outA <= 0.003f ? Color.clear : new Color(outA, outA, outA, outA));
                }
            }
            tex.Apply(); return tex;
        }

        /// <summary>
        /// Picks the phase from a hash of the save file name, a hash of the planet name and the
        /// days spent. The cycle table rises from 0 to 5 and falls back, so phases wax and wane
        /// over ten days with one full moon. For example, a seed of 7 mod 10 with 4 days spent
        /// gives (7 + 4) % 10 = 1, which is phase 1.
        /// </summary>
        private static void UpdateLunarCycleForSave()
        {
            if (StartOfRound.Instance == null) return;
            int saveSeed = Mathf.Abs(GameNetworkManager.Instance != null && !string.IsNullOrEmpty(GameNetworkManager.Instance.currentSaveFileName) ? GameNetworkManager.Instance.currentSaveFileName.GetHashCode() : 0);
            int daysSpent = StartOfRound.Instance.gameStats != null ? StartOfRound.Instance.gameStats.daysSpent : 0;
            int[] cyc = { 0, 1, 2, 3, 4, 5, 4, 3, 2, 1 };
            int planetSeed = StartOfRound.Instance.currentLevel != null && !string.IsNullOrEmpty(StartOfRound.Instance.currentLevel.PlanetName) ? (StartOfRound.Instance.currentLevel.PlanetName.GetHashCode() & 0x7FFFFFFF) : 0;
            int phaseIdx = currentMoonPhaseIndex = cyc[(((saveSeed + planetSeed) & 0x7FFFFFFF) % cyc.Length + Mathf.Max(0, daysSpent)) % cyc.Length];
            isFullMoon = (phaseIdx == 5);
            // Before SetupOnce has built the six textures and the moon material, only the index
            // and isFullMoon are updated. An empty slot is regenerated when it is needed.
            if (moonPhaseTextures != null && moonPhaseTextures.Count == 6 && nightMoonMat != null)
            {
                if (moonPhaseTextures[phaseIdx] == null) moonPhaseTextures[phaseIdx] = BuildMoonPhaseTexture(phaseIdx);
                nightMoonMat.SetTexture("_UnlitColorMap", moonPhaseTextures[phaseIdx]);
            }
        }

        /// <summary>
        /// Runs before a level loads. The phase is recomputed first because the boost depends on
        /// isFullMoon.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "LoadNewLevel")]
        [HarmonyPrefix]
        private static void BoostFullMoonMonsters(SelectableLevel newLevel)
        {
            UpdateLunarCycleForSave();
            // The level asset is shared across landings, so rarities raised by an earlier landing
            // are restored first and each full moon boosts the level's own values once.
            foreach (var kvp in OrigRarities) kvp.Key.rarity = kvp.Value;
            OrigRarities.Clear();
            // The restore above runs even on non-full-moon levels, so a boost never lasts beyond
            // one landing.
            if (!isFullMoon || newLevel?.Enemies == null) return;
            foreach (var spawn in newLevel.Enemies)
            {
                if (spawn?.enemyType != null)
                {
                    string n = spawn.enemyType.enemyName.ToLower();
                    // Spawns are matched by substrings of the lower-cased enemy name.
                    if (n.Contains("girl") || n.Contains("dress") || n.Contains("flowerman") || n.Contains("bracken"))
                    {
                        // TryAdd keeps the first saved rarity if the same spawn entry shows up
                        // twice.
                        OrigRarities.TryAdd(spawn, spawn.rarity);
                        // The larger of +28 and ×1.85 wins: rarity 10 becomes 38, and rarity 50
                        // becomes 93.
                        spawn.rarity = Mathf.Max(spawn.rarity + 28, Mathf.RoundToInt(spawn.rarity * 1.85f));
                    }
                }
            }
        }

        /// <summary>
        /// Creates each shared object only while its field is null. It is called every frame, so it
        /// costs little once everything exists and rebuilds anything that was destroyed. Every
        /// object is marked DontDestroyOnLoad so it survives scene changes.
        /// </summary>
        private static void SetupOnce()
        {
            if (vol == null)
            {
                var go = new GameObject("Bradano_PostFX"); UnityEngine.Object.DontDestroyOnLoad(go);
                // Priority 999 puts this profile above ordinary scene volumes. The exposure below
                // is automatic within limits of 0.35 to 2.15 and adapts faster from dark to light
                // than from light to dark.
                vol = go.AddComponent<Volume>(); vol.isGlobal = true; vol.priority = 999f;
                var p = ScriptableObject.CreateInstance<VolumeProfile>(); vol.sharedProfile = p;
                var b = p.Add<Bloom>(true); b.threshold.Override(1.28f); b.intensity.Override(0.26f); b.scatter.Override(0.62f);
                b.tint.Override(new Color(1.0f, 0.96f, 0.90f, 1.0f)); b.highQualityFiltering = true;
                exp = p.Add<Exposure>(true); exp.mode.Override(ExposureMode.Automatic);
                exp.limitMin.Override(0.35f); exp.limitMax.Override(2.15f); exp.adaptationMode.Override(AdaptationMode.Progressive);
                exp.adaptationSpeedDarkToLight.Override(1.65f); exp.adaptationSpeedLightToDark.Override(0.65f);
                indirect = p.Add<IndirectLightingController>(true);
            }
            if (flashVol == null)
            {
                var go = new GameObject("Bradano_FlashFX"); UnityEngine.Object.DontDestroyOnLoad(go);
                // Priority 1050 is above vol, so while its weight is above zero its bloom and
                // exposure take over. Its fast adaptation speeds let the flash brighten and fade
                // quickly.
                flashVol = go.AddComponent<Volume>(); flashVol.isGlobal = true; flashVol.priority = 1050f; flashVol.weight = 0f;
                var p = ScriptableObject.CreateInstance<VolumeProfile>(); flashVol.sharedProfile = p;
                flashBloom = p.Add<Bloom>(true); flashBloom.threshold.Override(0.65f); flashBloom.intensity.Override(1.65f); flashBloom.scatter.Override(0.75f); flashBloom.tint.Override(Color.white); flashBloom.highQualityFiltering = true;
                flashExp = p.Add<Exposure>(true); flashExp.mode.Override(ExposureMode.Automatic); flashExp.compensation.Override(0.0f);
                flashExp.adaptationMode.Override(AdaptationMode.Progressive); flashExp.adaptationSpeedDarkToLight.Override(12.0f); flashExp.adaptationSpeedLightToDark.Override(14.0f);
            }
            // These start colours are placeholders; OnLateUpdate sets the halo and sun-streak
            // colours every frame.
            if (sunHalo == null) sunHalo = CreateBillboard("Bradano_SunHalo", 128, 128, false, new Color(5.8f, 4.6f, 2.3f, 1f), 3100, out sunHaloMat);
            if (sunStreak == null) sunStreak = CreateBillboard("Bradano_SunGlareStreak", 64, 16, true, new Color(2.4f, 1.9f, 1.1f, 1f), 3101, out sunStreakMat);
            if (spotStreak == null) spotStreak = CreateBillboard("Bradano_SpotGlareStreak", 64, 16, true, new Color(2.2f, 2.3f, 2.6f, 1f), 3102, out spotStreakMat);
            if (nightMoon == null)
            {
                // All six phases are drawn here, so later phase changes only swap the texture.
                moonPhaseTextures = new List<Texture2D>(6);
                for (int i = 0; i < 6; i++) moonPhaseTextures.Add(BuildMoonPhaseTexture(i));
                nightMoon = GameObject.CreatePrimitive(PrimitiveType.Quad); nightMoon.name = "Bradano_NightMoon"; UnityEngine.Object.DontDestroyOnLoad(nightMoon); UnityEngine.Object.Destroy(nightMoon.GetComponent<Collider>());
                // The first available texture is only a placeholder. UpdateLunarCycleForSave at
                // the end of this block installs the texture for the actual phase.
                nightMoonMat = new Material(Shader.Find("HDRP/Unlit")); nightMoonMat.SetTexture("_UnlitColorMap", moonPhaseTextures.Find(x => x != null));
                nightMoonMat.SetColor("_UnlitColor", new Color(0.96f, 1.0f, 1.08f, 1f)); nightMoonMat.SetFloat("_SurfaceType", 1.0f); nightMoonMat.SetFloat("_BlendMode", 1.0f);
                HDMaterial.ValidateMaterial(nightMoonMat); nightMoonMat.renderQueue = 3095;
                MeshRenderer r = nightMoon.GetComponent<MeshRenderer>(); r.sharedMaterial = nightMoonMat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false;
                nightMoon.SetActive(false);
                UpdateLunarCycleForSave();
            }
        }

        /// <summary>
        /// Sets the bulb light and its glow to the same warm white every time a flashlight is
        /// switched, replacing whatever colour they had.
        /// </summary>
        [HarmonyPatch(typeof(FlashlightItem), "SwitchFlashlight")]
        [HarmonyPostfix]
        private static void OnFlashlightSwitch(FlashlightItem __instance)
        {
            if (__instance == null) return;
            Color bulbColor = new Color(1.0f, 0.94f, 0.84f, 1f);
            if (__instance.flashlightBulb != null) __instance.flashlightBulb.color = bulbColor;
            if (__instance.flashlightBulbGlow != null) __instance.flashlightBulbGlow.color = bulbColor;
        }

        /// <summary>
        /// Uses the time-of-day weather and falls back to the level's own weather only when it
        /// reports None. Rainy, Stormy and Flooded count as wet.
        /// </summary>
        private static bool IsWetWeather()
        {
            LevelWeatherType weatherType = TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather : LevelWeatherType.None;
            if (weatherType == LevelWeatherType.None && StartOfRound.Instance?.currentLevel != null)
                weatherType = StartOfRound.Instance.currentLevel.currentWeather;
            return weatherType == LevelWeatherType.Rainy || weatherType == LevelWeatherType.Stormy || weatherType == LevelWeatherType.Flooded;
        }

        /// <summary>
        /// Runs at most once per scene change. It classifies the planet, adjusts lights, wets
        /// materials in rainy weather and rescales fog, saving the values that OnSceneChanged needs
        /// to restore.
        /// </summary>
        private static void ScanSceneOnce()
        {
            if (sceneScanned) return;
            sceneScanned = true;

            string pName = StartOfRound.Instance?.currentLevel != null ? (StartOfRound.Instance.currentLevel.PlanetName + " " + StartOfRound.Instance.currentLevel.sceneName).ToLower() : "";
            // Biome flags come from substrings of the planet and scene names. The halo and streak
            // colours in OnLateUpdate use them.
            cachedIsDesert = pName.Contains("experimentation") || pName.Contains("assurance") || pName.Contains("offense") || pName.Contains("artifice") || pName.Contains("embrion");
            cachedIsSnow = pName.Contains("rend") || pName.Contains("dine") || pName.Contains("titan");
            cachedIsCompany = pName.Contains("company") || pName.Contains("gordion");
            UpdateLunarCycleForSave();

            float maxDirIntensity = 0f; ShipSpotLights.Clear();
            EntranceTeleport[] entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            for (int i = 0; i < entrances.Length; i++)
            {
                var ent = entrances[i];
                // Only lights under teleports with isEntranceToBuilding false are changed: they
                // lose shadows and move 0.22 units along the entrance's forward axis.
                if (ent != null && !ent.isEntranceToBuilding)
                {
                    Light[] entLights = ent.GetComponentsInChildren<Light>(true);
                    for (int j = 0; j < entLights.Length; j++)
                        if (entLights[j] != null) { entLights[j].shadows = LightShadows.None; entLights[j].transform.position += ent.transform.forward * 0.22f; }
                }
            }

            Light[] lights = UnityEngine.Object.FindObjectsOfType<Light>();
            for (int i = 0; i < lights.Length; i++)
            {
                var l = lights[i]; if (l == null) continue;
                QualitySettings.shadowResolution = ShadowResolution.High;
                // Every light that already casts shadows gets soft shadows with a 2048 resolution
                // override. Lights without shadows are left as they are.
                if (l.shadows != LightShadows.None)
                {
                    l.shadows = LightShadows.Soft;
                    var hd = l.GetComponent<HDAdditionalLightData>();
                    if (hd != null) { hd.shadowResolution.useOverride = true; hd.shadowResolution.level = 3; hd.softnessScale = 0.7f; hd.SetShadowResolution(2048); }
                }
                // The brightest directional light becomes mainDirLight. Its intensity and colour
                // are saved so OnLateUpdate can scale from these values rather than from its own
                // output. On one planet the saved colour is pushed 80% toward near-white.
                if (l.type == LightType.Directional && l.intensity > maxDirIntensity)
                {
                    maxDirIntensity = l.intensity; mainDirLight = l; origDirIntensity = l.intensity;
                    string ctx = StartOfRound.Instance?.currentLevel != null ? StartOfRound.Instance.currentLevel.PlanetName.ToLower() : "";
                    origDirColor = ctx.Contains("kanie") ? Color.Lerp(l.color, new Color(1.0f, 0.98f, 0.95f), 0.8f) : l.color;
                }
                else if (l.type == LightType.Point && l.range >= 18f && l.intensity >= 80f) ShipSpotLights.Add(l);
            }

            bool isWet = IsWetWeather();
            // The set of instance IDs makes sure a material shared by many renderers is raised
            // only once.
            HashSet<int> scannedMatIds = isWet ? new HashSet<int>() : null;
            Renderer[] rends = UnityEngine.Object.FindObjectsOfType<Renderer>();
            for (int i = 0; i < rends.Length; i++)
            {
                var rend = rends[i];
                if (rend == null || rend.gameObject == sunHalo || rend.gameObject == sunStreak || rend.gameObject == spotStreak || rend.gameObject == nightMoon) continue;
                if ((StartOfRound.Instance?.currentLevel != null ? StartOfRound.Instance.currentLevel.PlanetName.ToLower() : "").Contains("kanie") == false)
                {
                    // Outside one named planet, the first renderer whose object name contains
                    // "sun" becomes the sky sun.
                    if (skySun == null && rend.gameObject.name.ToLower().Contains("sun")) skySun = rend;
                }
                if (isWet && rend.sharedMaterials != null)
                {
                    for (int j = 0; j < rend.sharedMaterials.Length; j++)
                    {
                        var m = rend.sharedMaterials[j];
                        if (m != null && scannedMatIds.Add(m.GetInstanceID()) && m.HasProperty("_Smoothness") && !m.name.ToLower().Contains("sky") && !m.name.ToLower().Contains("fog"))
                        {
                            float sm = m.GetFloat("_Smoothness"); OrigSmoothness.TryAdd(m, sm);
                            // Smoothness below 0.72 is raised by 0.24 and clamped to 0.46–0.76:
                            // 0.3 becomes 0.54, 0.1 is lifted to 0.46 and 0.6 is capped at 0.76.
                            // Because sharedMaterials are assets, the saved value is put back on
                            // the next scene change.
                            if (sm < 0.72f) m.SetFloat("_Smoothness", Mathf.Clamp(sm + 0.24f, 0.46f, 0.76f));
                        }
                    }
                }
            }

            string combinedPlanetName = StartOfRound.Instance?.currentLevel != null ? (StartOfRound.Instance.currentLevel.PlanetName + " " + StartOfRound.Instance.currentLevel.sceneName).ToLower() : "";
            float levelFogScalar = 1f;
            if (StartOfRound.Instance != null)
            {
                // Seeding from the map seed gives every client the same fog scalar for a level, in
                // the range 0.76 to 1.28.
                System.Random pRng = new System.Random(StartOfRound.Instance.randomMapSeed ^ 24375);
                levelFogScalar = Mathf.Lerp(0.76f, 1.28f, (float)pRng.NextDouble());
            }
            if (RoundManager.Instance?.indoorFog != null)
            {
                if (origIndoorMeanFreePath < 0f) origIndoorMeanFreePath = RoundManager.Instance.indoorFog.parameters.meanFreePath;
                // The indoor fog is saved only once and then scaled from that saved value, so
                // rescans do not compound. For example, 40 × 1.2 gives 48, within the 6–85 clamp.
                RoundManager.Instance.indoorFog.parameters.meanFreePath = Mathf.Clamp(origIndoorMeanFreePath * levelFogScalar, 6f, 85f);
            }
            // Snowy planets keep their outdoor volume fog; the indoor fog above has already been
            // set.
            if (combinedPlanetName.Contains("dine") || combinedPlanetName.Contains("rend") || combinedPlanetName.Contains("titan")) return;
            Fog vanillaFog = null;
            Volume[] volumes = UnityEngine.Object.FindObjectsOfType<Volume>();
            for (int i = 0; i < volumes.Length; i++)
            {
                var v = volumes[i];
                // vol is skipped; flashVol has no Fog, so TryGet passes over it.
                if (v == null || v == vol || (v.sharedProfile ?? v.profile) is not { } p) continue;
                if (p.TryGet(out vanillaFog) && vanillaFog.active && vanillaFog.meanFreePath.overrideState)
                {
                    if (!OrigFogValues.ContainsKey(vanillaFog)) OrigFogValues[vanillaFog] = vanillaFog.meanFreePath.value;
                    bool isIndoor = v.gameObject.name.ToLower().Contains("indoor") || p.name.ToLower().Contains("indoor");
                    // A larger mean free path means thinner fog. Indoor volumes use the level
                    // scalar clamped to 8–95; others get ×1.32 with a floor of 18, so 10 becomes
                    // 18 and 30 becomes 39.6.
                    vanillaFog.meanFreePath.value = isIndoor ? Mathf.Clamp(OrigFogValues[vanillaFog] * levelFogScalar, 8f, 95f) : Mathf.Max(OrigFogValues[vanillaFog] * 1.32f, 18f);
                }
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
        [HarmonyPostfix]
        private static void OnLateUpdate(PlayerControllerB __instance)
        {
            // LateUpdate runs on every player object, and the host also owns the unclaimed ones,
            // so only the local player's drives the effects.
            if (!__instance.IsOwner || __instance != GameNetworkManager.Instance?.localPlayerController) return;
            // Must come first, because everything below dereferences vol, exp, indirect and the
            // billboards.
            SetupOnce();
            string sceneName = SceneManager.GetActiveScene().name;
            // Outside gameplay scenes the main volume is switched off and every billboard hidden.
            bool inGameplay = StartOfRound.Instance != null && !sceneName.Contains("Init") && !sceneName.Contains("MainMenu");
            vol.weight = inGameplay ? 1f : 0f;
            if (!inGameplay) { sunHalo.SetActive(false); sunStreak.SetActive(false); spotStreak.SetActive(false); if (nightMoon != null) nightMoon.SetActive(false); return; }
            // nextScanTick starts at 0, so the first scan can run as soon as gameplay begins;
            // after a scene change it waits the one-second delay.
            if (!sceneScanned && Time.time >= nextScanTick) ScanSceneOnce();

            // The morning sun direction is captured once per scene. It is the bearing that the
            // moon's arc uses later.
            if (!morningSunCaptured && TimeOfDay.Instance != null && TimeOfDay.Instance.normalizedTimeOfDay < 0.35f && __instance.gameplayCamera != null)
            {
                if (skySun != null || mainDirLight != null)
                {
                    Vector3 camPos = __instance.gameplayCamera.transform.position;
                    Vector3 liveDir = skySun != null ? (skySun.transform.position - camPos).normalized : (-mainDirLight.transform.forward).normalized;
                    if (liveDir.sqrMagnitude > 0.001f) { morningSunExactDir = liveDir.normalized; morningSunCaptured = true; }
                }
            }

            float tNorm = TimeOfDay.Instance != null ? TimeOfDay.Instance.normalizedTimeOfDay : 0f;
            // Sun and night effects apply only outdoors, alive, and outside the ship room and ship
            // phase. Elsewhere exposure and indirect lighting stay neutral.
            bool sunFxCtx = !__instance.isInsideFactory && !__instance.isInHangarShipRoom && !StartOfRound.Instance.inShipPhase && !__instance.isPlayerDead;
            // nightDim and lfSmoothing both ramp from 0 to 1 over normalized time 0.58 to 0.83; at
            // 0.70 they are 0.48. Only nightDim depends on context. dayVisibility falls from 1 at
            // 0.56 to 0 at 0.72, so it is 0.5 at 0.64.
            float nightDim = sunFxCtx && tNorm > 0.58f ? Mathf.Clamp01((tNorm - 0.58f) / 0.25f) : 0f;
            float lfSmoothing = tNorm > 0.58f ? Mathf.Clamp01((tNorm - 0.58f) / 0.25f) : 0f;
            float dayVisibility = tNorm > 0.56f ? 1f - Mathf.Clamp01((tNorm - 0.56f) / 0.16f) : 1f;
            bool isWet = IsWetWeather();
            float wetWeatherMul = sunFxCtx && isWet ? 1.28f : 1f;

            // A half sine over normalized time 0.43 to 0.65 that peaks at 0.54; at 0.485 it is
            // about 0.707.
            float goldenHour = tNorm > 0.43f && tNorm < 0.65f ? Mathf.Sin(Mathf.Clamp01((tNorm - 0.43f) / 0.22f) * Mathf.PI) : 0f;

            bool isEclipsed = (TimeOfDay.Instance != null && TimeOfDay.Instance.currentLevelWeather == LevelWeatherType.Eclipsed) ||
                              (StartOfRound.Instance.currentLevel != null && StartOfRound.Instance.currentLevel.currentWeather == LevelWeatherType.Eclipsed);
            bool fullMoonCtx = isFullMoon && !isEclipsed;
            float fullMoonDim = fullMoonCtx ? 1f : 0f;

            // A flash sets both values to 1. smoothFlash then drops by 0.036 per second, which
            // takes about 28 seconds, and flashPeak is reset to 0 once the flash has died.
            if (smoothFlash > 0.001f)
            {
                flashPeak = Mathf.MoveTowards(flashPeak, 1f, Time.deltaTime * 18f);
                smoothFlash = Mathf.MoveTowards(smoothFlash, 0f, Time.deltaTime * 0.036f);
            }
            else flashPeak = 0f;
            // The exponent makes the tail fade faster: smoothFlash 0.5 gives 0.392, and the volume
            // weight of 2.5 × that stays near full (0.98) until effectiveFlash falls below 0.4.
            float effectiveFlash = flashPeak * Mathf.Pow(smoothFlash, 1.35f);
            if (flashVol != null)
            {
                bool active = inGameplay && effectiveFlash > 0.0001f;
                flashVol.weight = active ? Mathf.Clamp01(effectiveFlash * 2.5f) : 0f;
                if (active)
                {
                    if (flashBloom != null) { flashBloom.intensity.Override(Mathf.Lerp(0f, 0.95f, effectiveFlash)); flashBloom.threshold.Override(Mathf.Lerp(1.28f, 0.94f, effectiveFlash)); }
                    // Exposure compensation goes up to 3.45 at full flash while the bloom
                    // threshold drops from 1.28 to 0.94.
                    if (flashExp != null) flashExp.compensation.Override(Mathf.Lerp(0f, 3.45f, effectiveFlash));
                }
            }

            // Day compensation is 0.12 and full night is -2.55 (-2.75 at full moon). At nightDim
            // 0.5 without a full moon the result is -1.215.
            exp.compensation.Override(sunFxCtx ? Mathf.Lerp(0.12f, Mathf.Lerp(-2.55f, -2.75f, fullMoonDim), nightDim) : 0.0f);
            indirect.indirectDiffuseLightingMultiplier.Override(sunFxCtx ? Mathf.Lerp(1.04f, Mathf.Lerp(0.028f, 0.022f, fullMoonDim), nightDim) : 1.0f);
            // Reflections are scaled by 1.28 outdoors in wet weather, so wet surfaces stay bright
            // at night.
            indirect.reflectionLightingMultiplier.Override(sunFxCtx ? Mathf.Lerp(1.04f * wetWeatherMul, Mathf.Lerp(0.14f, 0.26f, fullMoonDim) * wetWeatherMul, nightDim) : 1.0f);
            if (mainDirLight != null)
            {
                // Scales the saved intensity, not the live one, so repeated frames do not
                // compound: 1.24× by day, down to 0.028× at night, or 0.055× at full moon.
                mainDirLight.intensity = origDirIntensity * Mathf.Lerp(1.24f, Mathf.Lerp(0.028f, 0.055f, fullMoonDim), nightDim);
                // During an eclipse the light keeps its saved colour.
                if (isEclipsed) mainDirLight.color = origDirColor;
                else
                {
                    // The planet name is re-read each frame here, while the halo colours below use
                    // the cached flags.
                    string pName = StartOfRound.Instance?.currentLevel != null ? StartOfRound.Instance.currentLevel.PlanetName.ToLower() : "";
                    bool isDesert = pName.Contains("experimentation") || pName.Contains("assurance") || pName.Contains("offense") || pName.Contains("artifice") || pName.Contains("embrion");
                    bool isSnow = pName.Contains("rend") || pName.Contains("dine") || pName.Contains("titan");
                    Color envTint = isDesert ? new Color(1.12f, 0.88f, 0.72f, 1f) : (isSnow ? new Color(0.82f, 0.96f, 1.16f, 1f) : Color.white);
                    Color baseS = origDirColor * new Color(1.06f, 1.01f, 0.94f, 1f) * envTint;
                    Color warmG = new Color(1.0f, 0.72f, 0.42f, 1f);
                    Color moonL = Color.Lerp(new Color(0.62f, 0.78f, 1.0f, 1f), new Color(0.42f, 0.68f, 1.0f, 1f), fullMoonDim);
                    // The day tint blends toward blue moonlight as night comes in, then toward
                    // warm gold by up to 0.9 at the golden-hour peak.
                    mainDirLight.color = Color.Lerp(Color.Lerp(baseS, moonL, lfSmoothing), warmG, goldenHour * 0.9f);
                }
            }

            if (sunHaloMat != null)
            {
                Color haloDay = cachedIsDesert ? new Color(8.5f, 1.55f, 0.12f) : (cachedIsSnow ? new Color(2.3f, 4.1f, 6.8f) : new Color(5.8f, 4.6f, 2.3f));
                Color haloGold = cachedIsDesert ? new Color(9.2f, 1.25f, 0.08f) : (cachedIsSnow ? new Color(2.8f, 3.8f, 6.2f) : new Color(6.4f, 3.5f, 1.2f));
                Color streakDay = cachedIsDesert ? new Color(4.5f, 0.85f, 0.08f) : (cachedIsSnow ? new Color(1.0f, 1.9f, 3.4f) : new Color(2.4f, 1.9f, 1.1f));
                Color streakGold = cachedIsDesert ? new Color(5.2f, 0.68f, 0.05f) : (cachedIsSnow ? new Color(1.3f, 1.7f, 3.0f) : new Color(3.2f, 1.7f, 0.7f));
                // Squaring the visibility fades the sun faster at dusk: visibility 0.5 gives 0.25.
                // A flash can boost the halo up to 5.5× and the streak up to 5.8×.
                float sunCvNorm = dayVisibility * dayVisibility;
                sunHaloMat.SetColor("_UnlitColor", Color.Lerp(haloDay, haloGold, goldenHour) * sunCvNorm * (1f + smoothFlash * 4.5f));
                sunStreakMat.SetColor("_UnlitColor", Color.Lerp(streakDay, streakGold, goldenHour) * sunCvNorm * (1f + smoothFlash * 4.8f));
            }

            bool skyShown = !isEclipsed && !cachedIsCompany && !__instance.isInsideFactory && dayVisibility > 0.005f && __instance.gameplayCamera != null && (skySun != null || mainDirLight != null);
            // The scene's own sun renderer is shown only during an eclipse; otherwise the halo
            // billboard takes its place.
            if (skySun != null) skySun.enabled = isEclipsed;
            sunHalo.SetActive(skyShown);
            if (skyShown)
            {
                Transform camT = __instance.gameplayCamera.transform;
                Vector3 camP = camT.position;
                Vector3 celDir = skySun != null ? (skySun.transform.position - camP).normalized : (-mainDirLight.transform.forward).normalized;
                // The halo sits just in front of the scene sun, clamped to 120–380 units, or at a
                // fixed 260 units when only the directional light is known.
                float haloDist = skySun != null ? Mathf.Clamp((skySun.transform.position - camP).magnitude - 3f, 120f, 380f) : 260f;
                Vector3 hBase = camP + celDir * haloDist;
                sunHalo.transform.position = hBase;
                // LookAt aims the quad's +Z axis at the camera. The built-in quad's visible face
                // points along -Z, so a 180° yaw turns it toward the camera.
                sunHalo.transform.LookAt(camP);
                sunHalo.transform.Rotate(0f, 180f, 0f);
                // Scaling with distance keeps the same apparent size: 35 at 280 units, so 17.5 at
                // 140 units.
                float celScale = 35.0f * (haloDist / 280f);
                sunHalo.transform.localScale = new Vector3(celScale, celScale, 1f);
                float camAlign = Vector3.Dot(camT.forward, celDir);
                // The streak needs the view within about 57° of the sun and no collider within 140
                // units along the sun direction.
                bool showStr = camAlign > 0.55f && !Physics.Raycast(camP, celDir, 140f, StartOfRound.Instance.collidersAndRoomMaskAndDefault);
                sunStreak.SetActive(showStr);
                if (showStr)
                {
                    // sCl grows from 0 at the 0.55 alignment limit to 1 when looking straight at
                    // the sun. The streak sits 1.5 units in front of the halo so it is drawn over
                    // it.
                    float sCl = Mathf.Clamp01((camAlign - 0.55f) / 0.45f);
                    sunStreak.transform.SetPositionAndRotation(hBase - celDir * 1.5f, sunHalo.transform.rotation);
                    sunStreak.transform.localScale = new Vector3(celScale * 3.4f * sCl, celScale * 0.42f * sCl, 1f);
                }
            }
            else sunStreak.SetActive(false);

            // The moon fades in over normalized time 0.56 to 0.70 while climbing its arc until the
            // end of the day.
            float mArc = Mathf.Clamp01((tNorm - 0.56f) / 0.44f);
            float mCv = Mathf.Clamp01((tNorm - 0.56f) / 0.14f);
            bool moonShown = !isEclipsed && !__instance.isInsideFactory && mCv > 0.01f && __instance.gameplayCamera != null;

            if (nightMoon != null)
            {
                nightMoon.SetActive(moonShown);
                if (moonShown && nightMoonMat != null)
                {
                    Vector3 camP = __instance.gameplayCamera.transform.position;
                    Vector3 daySunHorizDir = new Vector3(morningSunExactDir.x, 0f, morningSunExactDir.z).normalized;
                    // The moon keeps the morning sun's compass bearing and rises from about 43° to
                    // about 65° of elevation along a fixed 310-unit radius.
                    Vector3 moonArcDir = (daySunHorizDir * Mathf.Lerp(0.72f, 0.42f, mArc) + Vector3.up * Mathf.Lerp(0.68f, 0.90f, mArc)).normalized;
                    nightMoon.transform.position = camP + moonArcDir * 310f;
                    nightMoon.transform.LookAt(camP);
                    nightMoon.transform.Rotate(0f, 180f, 0f);
                    float realisticScale = isFullMoon ? 33.5f : 31.0f;
                    nightMoon.transform.localScale = new Vector3(realisticScale, realisticScale, 1f);
                    // Brightness follows the squared fade-in, drops to 0.55× in wet weather and is
                    // stronger at full moon.
                    nightMoonMat.SetColor("_UnlitColor", (isFullMoon ? new Color(0.92f, 1.0f, 1.15f, 1f) : new Color(0.97f, 1.0f, 1.06f, 1f)) * (mCv * mCv * (IsWetWeather() ? 0.55f : 1f) * (isFullMoon ? 1.85f : 1.52f)));
                }
            }

            bool shipLit = false;
            // Picks the one ship light that best faces the camera and is being looked at, and
            // draws the spot streak over it.
            if (__instance.gameplayCamera != null && !__instance.isInsideFactory && ShipSpotLights.Count > 0)
            {
                Transform camT = __instance.gameplayCamera.transform; Vector3 camP = camT.position;
                Light bestLight = null; float bestAlign = 0f;
                for (int i = 0; i < ShipSpotLights.Count; i++)
                {
                    Light l = ShipSpotLights[i];
                    if (l == null || !l.enabled || !l.gameObject.activeInHierarchy) continue;
                    Vector3 toL = l.transform.position - camP; float sq = toL.sqrMagnitude;
                    // Only lights between 1.5 and 40 units away are considered. The squared bounds
                    // avoid a square root for lights that are rejected.
                    if (sq > 1600f || sq < 2.25f) continue;
                    float dist = Mathf.Sqrt(sq); Vector3 dir = toL / dist;
                    float aF = Vector3.Dot(camT.forward, dir), bF = Vector3.Dot(l.transform.forward, -dir);
                    // aF > 0.78 means the light is within about 39° of view; bF > 0.45 means the
                    // light points back toward the camera. With aF 0.9, bF 0.8 and 20 units away,
                    // the score is 0.36.
                    if (aF > 0.78f && bF > 0.45f)
                    {
                        float score = aF * bF * (1f - dist / 40f);
                        // The line stops 0.6 units short of the light so its own fixture does not
                        // count as a blocker.
                        if (score > bestAlign && !Physics.Linecast(camP, l.transform.position - dir * 0.6f, StartOfRound.Instance.collidersAndRoomMaskAndDefault))
                        { bestAlign = score; bestLight = l; }
                    }
                }
                if (bestLight != null && bestAlign > 0.08f)
                {
                    shipLit = true; spotStreak.SetActive(true);
                    Vector3 lPos = bestLight.transform.position;
                    spotStreak.transform.position = lPos - (lPos - camP).normalized * 0.35f;
                    spotStreak.transform.LookAt(camP); spotStreak.transform.Rotate(0f, 180f, 0f);
                    // A score of 0.36 gives scale 1.512 within the 0.6–2.8 clamp; the streak is
                    // 0.16 as tall as it is wide and grows during a flash.
                    float sc = Mathf.Clamp(bestAlign * 4.2f, 0.6f, 2.8f), boost = 1f + smoothFlash * 3.2f;
                    spotStreak.transform.localScale = new Vector3(sc*boost, sc*0.16f*boost, 1f);
                }
            }
            if (!shipLit) spotStreak.SetActive(false);
        }

        /// <summary>
        /// Runs before HUDManager.Update. When the game raises its flash filter, the flash is taken
        /// over: all three flash values go to full and the filter is zeroed, so Update reads zero
        /// on that frame.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), "Update")]
        [HarmonyPrefix]
        private static void PreHudFlash(HUDManager __instance)
        {
            if (__instance != null && __instance.flashFilter > 0.05f)
            {
                smoothFlash = 1f; flashPeak = 1f; vanillaFlash = 1f; __instance.flashFilter = 0f;
            }
        }

        /// <summary>
        /// Runs after HUDManager.Update and replaces the flashbang filter's weight with this
        /// class's own fade.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), "Update")]
        [HarmonyPostfix]
        private static void ClearVanillaFlash(HUDManager __instance)
        {
            if (__instance != null && __instance.flashbangScreenFilter != null)
            {
                // vanillaFlash drops by 0.28 per second, about 3.6 seconds from full. At 0.5 the
                // weight is 0.5^1.25 × 0.62, about 0.26.
                vanillaFlash = Mathf.MoveTowards(vanillaFlash, 0f, Time.deltaTime * 0.28f);
                __instance.flashbangScreenFilter.weight = Mathf.Pow(vanillaFlash, 1.25f) * 0.62f;
                if (__instance.flashbangScreenFilter.profile != null && __instance.flashbangScreenFilter.profile.TryGet(out ColorAdjustments ca))
                    ca.colorFilter.Override(Color.white);
            }
        }

        /// <summary>
        /// All three are keyed by enemy instance ID. The material and colour lists are parallel, so
        /// index i of one belongs to index i of the other.
        /// </summary>
        private static readonly HashSet<int> StyledEnemyEyes = new HashSet<int>();
        private static readonly Dictionary<int, List<Material>> EnemyEyeMats = new Dictionary<int, List<Material>>();
        private static readonly Dictionary<int, List<Color>> EnemyEyeBaseColors = new Dictionary<int, List<Color>>();

        /// <summary>
        /// Runs after every enemy's Update but acts only on Flowerman enemies and on enemies whose
        /// type, enemy name or object name mentions one of two big-cat names. The first call for an
        /// enemy clones its eye materials; every call then sets their pulsing emission.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "Update")]
        [HarmonyPostfix]
        private static void GlowBrackenAndPumaEyes(EnemyAI __instance)
        {
            if (__instance == null) return;
            bool isFlower = __instance is FlowermanAI;
            string tName = __instance.GetType().Name.ToLower();
            string typeName = (__instance.enemyType != null && !string.IsNullOrEmpty(__instance.enemyType.enemyName)) ? __instance.enemyType.enemyName.ToLower() : "";
            string objName = __instance.gameObject.name.ToLower();
            bool isPuma = tName.Contains("puma") || tName.Contains("feiopar") || typeName.Contains("puma") || typeName.Contains("feiopar") || objName.Contains("puma") || objName.Contains("feiopar");
            if (!isFlower && !isPuma) return;

            int id = __instance.GetInstanceID();
            if (!StyledEnemyEyes.Contains(id))
            {
                StyledEnemyEyes.Add(id);
                List<Material> cloned = new List<Material>();
                List<Color> colors = new List<Color>();
                Renderer[] rends = __instance.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rends.Length; i++)
                {
                    var rend = rends[i];
                    if (rend == null) continue;
                    string objN = rend.gameObject.name.ToLower();
                    // A material counts as an eye if its object or material name mentions an eye
                    // part, or if it already has an emissive map or a visible emissive colour.
                    bool eObj = objN.Contains("eye") || objN.Contains("pupil") || objN.Contains("iris") || objN.Contains("glow");
                    Material[] mats = rend.sharedMaterials;
                    if (mats == null) continue;
                    bool modMat = false;
                    for (int j = 0; j < mats.Length; j++)
                    {
                        Material m = mats[j];
                        if (m == null) continue;
                        string matN = m.name.ToLower();
                        if (isPuma) UnityEngine.Debug.Log($"[PumaEyes] type={__instance.GetType().Name} obj={objN} mat={matN}");
                        bool isEye = eObj || matN.Contains("eye") || matN.Contains("pupil") || matN.Contains("iris") || matN.Contains("glow");
                        bool hasE = m.HasProperty("_EmissiveColor");
                        Texture eT = hasE && m.HasProperty("_EmissiveColorMap") ? m.GetTexture("_EmissiveColorMap") : null;
                        if (!isEye && hasE)
                        {
                            Color existA = m.GetColor("_EmissiveColor");
                            if (eT != null || existA.maxColorComponent > 0.05f) isEye = true;
                        }
                        if (isEye && hasE)
                        {
                            // The material is cloned so the shared asset, and other enemies using
                            // it, keep their look. The clone goes back into the sharedMaterials
                            // array, which is then assigned back to the renderer.
                            Material eyeMat = new Material(m);
                            eyeMat.name = m.name + "_EyeGlow";
                            Texture baseT = eyeMat.HasProperty("_BaseColorMap") ? eyeMat.GetTexture("_BaseColorMap") : null;
                            Texture emisT = eyeMat.HasProperty("_EmissiveColorMap") ? eyeMat.GetTexture("_EmissiveColorMap") : null;
                            // With no emissive map, the base map is borrowed as emission unless
                            // the name suggests body or fur, which keeps the whole body from
                            // glowing.
                            if (emisT == null && baseT != null && eyeMat.HasProperty("_EmissiveColorMap") && !matN.Contains("body") && !matN.Contains("fur") && !matN.Contains("puma") && !matN.Contains("feiopar"))
                            {
                                eyeMat.SetTexture("_EmissiveColorMap", baseT);
                                eyeMat.EnableKeyword("_EMISSIVE_COLOR_MAP");
                            }
                            else if (emisT != null) eyeMat.EnableKeyword("_EMISSIVE_COLOR_MAP");
                            Color base_ = eyeMat.HasProperty("_BaseColor") ? eyeMat.GetColor("_BaseColor") : Color.white;
                            Color existE = eyeMat.GetColor("_EmissiveColor");
                            Color tint;
                            // An existing emissive colour is normalized to a hue with a maximum
                            // channel of 1, so (0.4, 0.1, 0) becomes (1, 0.25, 0). Otherwise big
                            // cats get gold, and others get their base colour with every channel
                            // at least 0.25.
                            if (existE.maxColorComponent > 0.05f)
                                tint = new Color(existE.r / existE.maxColorComponent, existE.g / existE.maxColorComponent, existE.b / existE.maxColorComponent, 1f);
                            else
                                tint = isPuma ? new Color(1.0f, 0.78f, 0.22f, 1f) : new Color(Mathf.Max(base_.r, 0.25f), Mathf.Max(base_.g, 0.25f), Mathf.Max(base_.b, 0.25f), 1f);
                            // A Flowerman part with weak emission but a bright base colour glows
                            // near-white instead.
                            if (isFlower && existE.maxColorComponent <= 0.12f && base_.maxColorComponent > 0.6f) tint = new Color(1.0f, 0.96f, 0.92f, 1f);
                            mats[j] = eyeMat; modMat = true;
                            cloned.Add(eyeMat); colors.Add(tint);
                        }
                    }
                    if (modMat) rend.sharedMaterials = mats;
                }
                EnemyEyeMats[id] = cloned; EnemyEyeBaseColors[id] = colors;
            }

            if (!EnemyEyeMats.TryGetValue(id, out var currentMats) || !EnemyEyeBaseColors.TryGetValue(id, out var currentColors)) return;
            float aliveMul = __instance.isEnemyDead ? 0f : 1f;
            // A ±10% sine pulse at 2.6 radians per second, offset by the low five bits of the ID
            // so enemies pulse out of step. A dead enemy's eyes are set to zero emission.
            float pulse = (isFlower ? 3.8f : 3.6f) * (0.9f + 0.1f * Mathf.Sin(Time.time * 2.6f + (id & 31))) * aliveMul;
            for (int i = 0; i < currentMats.Count; i++)
                if (currentMats[i] != null) currentMats[i].SetColor("_EmissiveColor", currentColors[i] * pulse);
        }

        /// <summary>
        /// Captures the game's shove sensitivity once and sets it to 1.1× the captured value each
        /// frame. It also moves the player's controller by an extra tenth of the private push
        /// force, but only when nothing lies within 0.55 units in that direction from half a unit
        /// above the feet.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPostfix]
        private static void BoostPlayerShoveSlightly(PlayerControllerB __instance)
        {
            if (__instance == null || !__instance.IsOwner || StartOfRound.Instance == null) return;
            if (baseShoveSens < 0f && StartOfRound.Instance.shoveSensitivity > 0.01f) baseShoveSens = StartOfRound.Instance.shoveSensitivity;
            if (baseShoveSens > 0.01f) StartOfRound.Instance.shoveSensitivity = baseShoveSens * 1.1f;
            if (pushForceField != null && __instance.thisController != null && __instance.thisController.enabled)
            {
                Vector3 pF = (Vector3)pushForceField.GetValue(__instance);
                if (pF.sqrMagnitude > 0.00001f && !Physics.Raycast(__instance.transform.position + Vector3.up * 0.5f, pF.normalized, 0.55f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    __instance.thisController.Move(pF * 0.1f);
            }
        }

        /// <summary>
        /// On the first unfocused frame the current target frame rate is saved; while unfocused the
        /// rate is capped at 15 and both volumes and the player camera are disabled. The
        /// wasUnfocused flag stops later frames from saving the capped rate, and everything is
        /// restored once when focus returns.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), "Update")]
        [HarmonyPostfix]
        private static void ThrottleWhenUnfocused(HUDManager __instance)
        {
            if (!Application.isFocused)
            {
                if (!wasUnfocused) { wasUnfocused = true; savedTargetFps = Application.targetFrameRate; }
                Application.targetFrameRate = 15;
                if (vol != null) vol.enabled = false;
                if (flashVol != null) flashVol.enabled = false;
                if (GameNetworkManager.Instance?.localPlayerController?.gameplayCamera != null)
                    GameNetworkManager.Instance.localPlayerController.gameplayCamera.enabled = false;
            }
            else if (wasUnfocused)
            {
                wasUnfocused = false;
                Application.targetFrameRate = savedTargetFps;
                if (vol != null) vol.enabled = true;
                if (flashVol != null) flashVol.enabled = true;
                if (GameNetworkManager.Instance?.localPlayerController?.gameplayCamera != null)
                    GameNetworkManager.Instance.localPlayerController.gameplayCamera.enabled = true;
            }
        }

        /// <summary>
        /// A positive starting scream timer is stretched by 1.75, so 8 seconds becomes 14.
        /// </summary>
        [HarmonyPatch(typeof(KiwiBabyItem), "Start")]
        [HarmonyPostfix]
        private static void ExtendKiwiEggStartTimer(KiwiBabyItem __instance)
        {
            if (__instance == null || kiwiScreamTimerField == null) return;
            float vTimer = (float)kiwiScreamTimerField.GetValue(__instance);
            if (vTimer > 0f) kiwiScreamTimerField.SetValue(__instance, vTimer * 1.75f);
        }

        /// <summary>
        /// While the timer is not counting, a value in the narrow 5.9–6.1 window is replaced with
        /// 10.5. The window tolerates small float differences around 6.
        /// </summary>
        [HarmonyPatch(typeof(KiwiBabyItem), "Update")]
        [HarmonyPostfix]
        private static void ExtendKiwiEggResetTimer(KiwiBabyItem __instance)
        {
            if (__instance == null || kiwiScreamTimerField == null || kiwiCountingField == null) return;
            if (!(bool)kiwiCountingField.GetValue(__instance))
            {
                float vTimer = (float)kiwiScreamTimerField.GetValue(__instance);
                if (vTimer > 5.9f && vTimer < 6.1f) kiwiScreamTimerField.SetValue(__instance, 10.5f);
            }
        }

        /// <summary>
        /// Only the owning client changes an idle mimic's route, and only when it is alive, out of
        /// its vent, not stunned, in behaviour state 0 and without a target or stare point.
        /// </summary>
        [HarmonyPatch(typeof(MaskedPlayerEnemy), "DoAIInterval")]
        [HarmonyPostfix]
        private static void GuideIdleMimicToShip(MaskedPlayerEnemy __instance)
        {
            if (__instance == null || !__instance.IsOwner || __instance.isEnemyDead || !__instance.ventAnimationFinished || __instance.inSpecialAnimation || __instance.stunNormalizedTimer >= 0f || __instance.currentBehaviourStateIndex != 0 || StartOfRound.Instance?.elevatorTransform == null || __instance.targetPlayer != null || __instance.stareAtTransform != null) return;
            Vector3 mimicPos = __instance.transform.position;
            bool playerNearby = false;
            var players = StartOfRound.Instance.allPlayerScripts;
            if (players != null)
            {
                for (int i = 0; i < players.Length; i++)
                {
                    var p = players[i];
                    // Only live, controlled players in the same area count as nearby. Players
                    // inside the factory count only when the mimic is indoors, and players outside
                    // only when it is outdoors.
                    if (p == null || p.isPlayerDead || !p.isPlayerControlled || p.isInsideFactory != !__instance.isOutside) continue;
                    if ((p.transform.position - mimicPos).sqrMagnitude < 22f * 22f) { playerNearby = true; break; }
                }
            }
            if (playerNearby) return;
            // The running search is stopped so it does not override the new destination.
            if (__instance.searchForPlayers != null && __instance.searchForPlayers.inProgress) __instance.StopSearch(__instance.searchForPlayers, true);
            if (!__instance.isOutside)
            {
                Vector3 eP = RoundManager.FindMainEntrancePosition(true, false);
                // A zero vector means no main entrance position was found, and the mimic is left
                // alone.
                if (eP != Vector3.zero) __instance.SetDestinationToPosition(eP, false);
                return;
            }
            Vector3 elP = StartOfRound.Instance.elevatorTransform.position;
            // Outdoors, the mimic heads for the ship only while it is 21 units or more from the
            // elevator transform.
            if ((elP - mimicPos).sqrMagnitude >= 21f * 21f) __instance.SetDestinationToPosition(elP, false);
        }
    }
}
