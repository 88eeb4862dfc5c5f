/*
 * Adds atmospheric visuals through Harmony postfix patches: an aurora made of four textured
 * curtain meshes, drifting fireflies, glowing dust motes and pooled ember and ash particles thrown
 * out by explosions. Every visual object is built lazily the first time it is needed, kept across
 * scene loads, and then shown, hidden and animated from the local player's LateUpdate postfix,
 * which first sorts the current level into snow, forest or desert by name. The scene and level
 * hooks clear per-level flags and hide everything. The explosion hooks fill a ring-buffer pool
 * that the LateUpdate pass ages and retires. All state lives in static fields shared by every
 * patch.
 */
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;
using System.Collections.Generic;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Unity.Netcode;

namespace AtmosphericOverhaul
{
    /// <summary>
    /// All members are static, so the created objects, pools and flags outlive any single level and
    /// are shared by every patched method.
    /// </summary>
    public class AtmosphereEffectsModule
    {
        /// <summary>
        /// One material per aurora band, in band order; LateUpdate uses the list index to give each
        /// band its own pulse rate and phase.
        /// </summary>
        private static readonly List<Material> AuroraMats = new List<Material>();
        /// <summary>
        /// Holds the 18 firefly motes; a mote is placed again each time its lifeTimer reaches
        /// lifeDuration.
        /// </summary>
        private static readonly List<FloatingMote3D> Fireflies = new List<FloatingMote3D>();
        /// <summary>
        /// Holds the 75 dust motes; LateUpdate uses only the first 24, 42 or 75 of them, depending
        /// on weather and level name.
        /// </summary>
        private static readonly List<FloatingMote3D> DesertDust = new List<FloatingMote3D>();
        /// <summary>
        /// A fixed ring of 450 particles; explosionPoolCursor walks it, and the oldest particles
        /// are overwritten when more are needed.
        /// </summary>
        private static readonly List<ExplosionParticle3D> ExplosionPool = new List<ExplosionParticle3D>();
        /// <summary>
        /// Building-entrance positions, gathered only on entrance-restricted levels;
        /// PickSpotAheadOfPlayer rejects spots near them.
        /// </summary>
        private static readonly List<Vector3> MainEntrancePoints = new List<Vector3>();

        private static GameObject auroraRoot;
        private static GameObject fireflyRoot;
        private static GameObject dustRoot;
        private static GameObject explosionPoolRoot;

        /// <summary>
        /// Set once per level to the elevator position, or to the camera if there is no elevator;
        /// the aurora parallax is measured from it.
        /// </summary>
        private static Vector3 auroraWorldAnchor;
        /// <summary>
        /// -1 means nothing is saved; a positive value is the camera's own far clip, which
        /// OnSceneChanged restores.
        /// </summary>
        private static float origFarClip = -1f;
        /// <summary>
        /// Together with lastExplosionSpawnTime, drops a repeat spawn at almost the same place and
        /// time (within 0.12 s and 1.5 m, since 2.25 is 1.5 squared).
        /// </summary>
        private static Vector3 lastExplosionPos;
        /// <summary>
        /// Makes the anchor capture happen once per level; OnSceneChanged clears it.
        /// </summary>
        private static bool auroraAnchorSet = false;

        private static bool isAuroraTonight = false;
        private static bool isFirefliesTonight = false;

        /// <summary>
        /// Makes DetectPlanetType classify the level only once; it stays true until OnSceneChanged
        /// resets it.
        /// </summary>
        private static bool levelInitialized = false;
        private static bool isSnowMoon = false;
        private static bool isForestMoon = false;
        private static bool isDesertMoon = false;
        private static bool isEntranceRestrictedMoon = false;
        private static bool isKanieMoon = false;

        /// <summary>
        /// Next pool slot to hand out; wraps modulo the pool size.
        /// </summary>
        private static int explosionPoolCursor = 0;
        /// <summary>
        /// Counts active pool particles, so LateUpdate can skip the whole pool loop when it is
        /// zero; it rises only when an inactive slot is reused.
        /// </summary>
        private static int activeExplosionCount = 0;
        /// <summary>
        /// Starts far in the past, so the first explosion always passes the throttle and gets the
        /// full particle count.
        /// </summary>
        private static float lastExplosionSpawnTime = -9999f;

        /// <summary>
        /// Per-mote state: homePos is the centre the mote orbits, phase and speed vary its sway,
        /// and hasSpawned false means it must be placed before it is animated.
        /// </summary>
        private class FloatingMote3D
        {
            public Transform tr;
            public Material mat;
            public Light glowLight;
            public Vector3 homePos;
            public float phase, speed, baseScale, lifeTimer, lifeDuration;
            public bool hasSpawned;
        }

        /// <summary>
        /// Per-particle state: pos and vel are simulated by hand instead of by physics; the flags
        /// pick the motion branch in LateUpdate and mark collisions already met.
        /// </summary>
        private class ExplosionParticle3D
        {
            public Transform tr;
            public Material mat;
            public Vector3 pos, vel;
            public float age, maxAge, baseScale, phase;
            public bool isGroundedAsh, landed, isRobotRocket;
            public bool isScatterWave, stuckInWall, hitCeilingOrWall, active;
        }

        /// <summary>
        /// Runs after round start and after a new level is generated. It puts back the camera far
        /// clip, clears the per-level flags and entrance list, hides every root, marks all motes
        /// for fresh placement and switches off every pool particle.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
        [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
        private static void OnSceneChanged()
        {
            // The far clip raised for the aurora is put back before it is read again.
            if (origFarClip > 0f && GameNetworkManager.Instance?.localPlayerController?.gameplayCamera != null) GameNetworkManager.Instance.localPlayerController.gameplayCamera.farClipPlane = origFarClip;
            // With levelInitialized cleared, the next LateUpdate classifies the new level again.
            levelInitialized = false; auroraAnchorSet = false; origFarClip = -1f; MainEntrancePoints.Clear();
            if (auroraRoot != null) auroraRoot.SetActive(false);
            if (fireflyRoot != null) fireflyRoot.SetActive(false);
            if (dustRoot != null) dustRoot.SetActive(false);
            // A zero lifeTimer puts each mote at the start of a full life after placement, in
            // place of the staggered start it got at creation.
            for (int i = 0; i < Fireflies.Count; i++) { Fireflies[i].hasSpawned = false; Fireflies[i].lifeTimer = 0f; }
            for (int i = 0; i < DesertDust.Count; i++) { DesertDust[i].hasSpawned = false; DesertDust[i].lifeTimer = 0f; }
            // Pool slots go inactive here, so any later spawn reuses them from scratch.
            for (int i = 0; i < ExplosionPool.Count; i++) { ExplosionPool[i].active = false; if (ExplosionPool[i].tr != null) ExplosionPool[i].tr.gameObject.SetActive(false); }
        }

        /// <summary>
        /// Builds a 512x256 RGBA curtain texture: a column height profile from a sine envelope
        /// times layered Perlin noise, then a vertical fade and a colour gradient per row.
        /// seedOffset shifts the noise, so each band gets a different shape.
        /// </summary>
        private static Texture2D BuildAuroraCurtainTexture(int seedOffset)
        {
            int res = 512, heightRes = 256;
            Texture2D tex = new Texture2D(res, heightRes, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            float[] heightProfile = new float[res];
            for (int x = 0; x < res; x++)
            {
                float u = (float)x / (res - 1);
                // The envelope is 0 at both edges and 1 in the centre; at u = 0.25, sin is 0.707,
                // and 0.707 to the power 1.85 is about 0.53.
                float envelope = Mathf.Pow(Mathf.Sin(u * Mathf.PI), 1.85f);
                float n1 = Mathf.PerlinNoise(u * 16f + seedOffset * 4.3f, 1.7f);
                float n2 = Mathf.PerlinNoise(u * 42f + seedOffset * 9.7f, 5.1f);
                float n3 = Mathf.PerlinNoise(u * 88f + seedOffset * 16.2f, 8.9f);
                // The octave weights sum to 1, so the mixed noise stays in 0..1 before the power
                // sharpens the contrast.
                float noise = Mathf.Pow(n1 * 0.55f + n2 * 0.30f + n3 * 0.15f, 1.25f);
                // The 1.48 gain lets peaks saturate; the clamp caps each column at 1.
                heightProfile[x] = Mathf.Clamp01(envelope * noise * 1.48f);
            }
            // Channels above 1 give HDR brightness in the unlit shader.
            Color gBase = new Color(0.16f, 1.68f, 0.82f, 1.0f), green = new Color(0.22f, 1.28f, 1.52f, 1.0f), magenta = new Color(1.18f, 0.28f, 1.62f, 1.0f);
            for (int y = 0; y < heightRes; y++)
            {
                float v = (float)y / (heightRes - 1);
                // The mask ramps from 0 to 1 over the bottom 14% of the rows, then falls as (1 -
                // v)^1.72; at v = 0.14 it is about 0.77, and at the top row it is 0.
                float vertMask = Mathf.Clamp01(v / 0.14f) * Mathf.Pow(1.0f - v, 1.72f);
                // The lower 38% of the rows blend gBase into green, and the rest blend green into
                // magenta toward the top.
                Color heightColor = v < 0.38f ? Color.Lerp(gBase, green, v / 0.38f) : Color.Lerp(green, magenta, (v - 0.38f) / 0.62f);
                for (int x = 0; x < res; x++)
                {
                    // Streak noise scales brightness by 0.7 to 1.22, which gives thin vertical
                    // rays.
                    float streak = Mathf.PerlinNoise((float)x / (res - 1) * 26f + v * 0.9f + seedOffset, v * 2.2f);
                    float intensity = heightProfile[x] * vertMask * Mathf.Lerp(0.7f, 1.22f, streak);
                    // Near-zero pixels become fully transparent; RGB may exceed 1, while alpha is
                    // clamped to 1.
                    tex.SetPixel(x, y, intensity <= 0.002f ? Color.clear : new Color(heightColor.r * intensity, heightColor.g * intensity, heightColor.b * intensity, Mathf.Clamp01(intensity)));
                }
            }
            // Apply uploads the pixels to the GPU; the texture is unusable before this.
            tex.Apply(); return tex;
        }

        /// <summary>
        /// Builds the aurora once: four bands under one root, each a vertical strip mesh of 68
        /// quads with its own curtain texture and transparent material. The root is left hidden for
        /// LateUpdate to show.
        /// </summary>
        private static void EnsureAuroraCreated()
        {
            if (auroraRoot != null) return;
            auroraRoot = new GameObject("Bradano_AuroraBorealis"); Object.DontDestroyOnLoad(auroraRoot);
            AuroraMats.Clear();
            // Per-band parameters indexed by band; a negative radius puts a band on the opposite
            // side of its direction line.
            float[] radii = { -290f, -145f, 150f, 300f }, angles = { 18f, 24f, 38f, 44f }, freq1 = { 1.7f, 2.4f, 2.8f, 2.0f }, freq2 = { 3.3f, 4.1f, 4.7f, 3.6f }, amplitudes = { 30f, 38f, 40f, 32f }, waveOffsets = { 0.2f, 2.1f, 1.1f, 5.4f };
            for (int b = 0; b < 4; b++)
            {
                Texture2D curtainTex = BuildAuroraCurtainTexture(b + 1);
                Material mat = new Material(Shader.Find("HDRP/Unlit"));
                // Sets up transparent HDRP Unlit: alpha blend, both sides drawn, no fog, no depth
                // writes, so overlapping bands blend instead of hiding each other.
                mat.SetTexture("_UnlitColorMap", curtainTex); mat.SetColor("_UnlitColor", Color.white); mat.SetFloat("_SurfaceType", 1f); mat.SetFloat("_BlendMode", 1f); mat.SetFloat("_DoubleSidedEnable", 1f); mat.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off); mat.SetFloat("_EnableFogOnTransparent", 0f); mat.SetFloat("_ZWrite", 0f);
                // ValidateMaterial applies shader keywords for the properties just set. The render
                // queue 3085 + b fixes the drawing order of the bands among transparent objects.
                HDMaterial.ValidateMaterial(mat); mat.renderQueue = 3000 + 85 + b; AuroraMats.Add(mat);
                GameObject bandObj = new GameObject("AuroraCustomBand_" + b); bandObj.transform.SetParent(auroraRoot.transform, false);
                Vector3 bDir = Quaternion.Euler(0f, angles[b], 0f) * Vector3.forward;
                // up × bDir is horizontal and perpendicular to the band direction; the band is
                // pushed sideways along it by radius plus wave.
                Vector3 tangent = Vector3.Cross(Vector3.up, bDir), faceNormal = tangent.normalized;
                // For b = 1: length 690, curtainHeight 150, baseElevation 152; for b = 3, b % 3 is
                // 0, so length 640 and height 135, while b % 2 is 1, so elevation 152.
                float radius = radii[b], length = 640f + b % 3 * 50f, curtainHeight = 135f + b % 3 * 15f, baseElevation = 138f + b % 2 * 14f;
                float amplitude = amplitudes[b], f1 = freq1[b], f2 = freq2[b], wOff = waveOffsets[b];
                int segments = 68; Mesh customWaveMesh = new Mesh(); Vector3[] vertices = new Vector3[(segments + 1) * 2]; Vector2[] uvs = new Vector2[(segments + 1) * 2]; int[] triangles = new int[segments * 6];
                for (int i = 0; i <= segments; i++)
                {
                    // dist runs from -length/2 to +length/2; wave adds a main sine and a cosine at
                    // 32% amplitude, so the band snakes sideways.
                    float u = (float)i / segments, dist = (u - 0.5f) * length, wave = Mathf.Sin(u * Mathf.PI * f1 + wOff) * amplitude + Mathf.Cos(u * Mathf.PI * f2 + wOff * 1.4f) * (amplitude * 0.32f);
                    // The bottom edge arches 28 units higher in the middle of the band than at its
                    // ends.
                    Vector3 bottom = bDir * dist + faceNormal * (radius + wave); bottom.y = baseElevation + Mathf.Sin(u * Mathf.PI) * 28f;
                    // The top vertex leans 14% further along the wave, so the curtain is not a
                    // flat extrusion.
                    vertices[i * 2] = bottom; vertices[i * 2 + 1] = bottom + Vector3.up * curtainHeight + faceNormal * (wave * 0.14f);
                    // V goes from 0 at the bottom to 1 at the top, matching the texture rows.
                    uvs[i * 2] = new Vector2(u, 0f); uvs[i * 2 + 1] = new Vector2(u, 1f);
                    // Vertex 2i is the bottom and 2i+1 the top of column i; each segment adds two
                    // triangles, 408 indices for 68 segments.
                    if (i < segments) { int tId = i * 6; triangles[tId] = i * 2; triangles[tId + 1] = i * 2 + 1; triangles[tId + 2] = i * 2 + 2; triangles[tId + 3] = i * 2 + 1; triangles[tId + 4] = i * 2 + 3; triangles[tId + 5] = i * 2 + 2; }
                }
                customWaveMesh.vertices = vertices; customWaveMesh.uv = uvs; customWaveMesh.triangles = triangles; customWaveMesh.RecalculateNormals();
                bandObj.AddComponent<MeshFilter>().sharedMesh = customWaveMesh; MeshRenderer rend = bandObj.AddComponent<MeshRenderer>(); rend.sharedMaterial = mat; rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; rend.receiveShadows = false;
            }
            auroraRoot.SetActive(false);
        }

        /// <summary>
        /// Creates the firefly and dust pools independently; each is built only if its root is
        /// missing.
        /// </summary>
        private static void EnsureFirefliesAndDesertDustCreated()
        {
            if (fireflyRoot == null)
            {
                fireflyRoot = new GameObject("Bradano_3DFireflies"); Object.DontDestroyOnLoad(fireflyRoot); Fireflies.Clear();
                for (int i = 0; i < 18; i++)
                {
                    // The collider is destroyed, so motes never block the game's raycasts or touch
                    // players.
                    GameObject mObj = GameObject.CreatePrimitive(PrimitiveType.Sphere); mObj.name = "Firefly3D_" + i; Object.Destroy(mObj.GetComponent<Collider>()); mObj.transform.SetParent(fireflyRoot.transform, false);
                    float scale = Random.Range(0.044f, 0.068f); mObj.transform.localScale = Vector3.one * scale;
                    // Transparent and fully clear until LateUpdate gives it a colour.
                    Material mat = new Material(Shader.Find("HDRP/Unlit")); mat.SetColor("_UnlitColor", Color.clear); mat.SetFloat("_SurfaceType", 1f); mat.SetFloat("_BlendMode", 1f); mat.SetFloat("_EnableFogOnTransparent", 0f); mat.SetFloat("_ZWrite", 0f);
                    HDMaterial.ValidateMaterial(mat); mat.renderQueue = 3000 + 74; MeshRenderer mr = mObj.GetComponent<MeshRenderer>(); mr.sharedMaterial = mat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
                    // Only even indices get a point light, so 9 of the 18 fireflies glow onto
                    // their surroundings; intensity stays 0 until animated.
                    Light pLight = null; if (i % 2 == 0) { GameObject lObj = new GameObject("FireflyLight"); lObj.transform.SetParent(mObj.transform, false); pLight = lObj.AddComponent<Light>(); pLight.type = LightType.Point; pLight.color = new Color(0.75f, 1.0f, 0.25f); pLight.range = 2.1f; pLight.intensity = 0; pLight.shadows = LightShadows.None; }
                    // The start timer is staggered by index, so motes expire at different moments;
                    // for i = 9 and life 16, it starts at 8 and first renews after 8 seconds.
                    float life = Random.Range(12f, 19f); Fireflies.Add(new FloatingMote3D { tr = mObj.transform, mat = mat, glowLight = pLight, homePos = Vector3.zero, phase = Random.Range(0f, 6.283f), speed = Random.Range(0.32f, 0.62f), baseScale = scale, lifeDuration = life, lifeTimer = (i / 18f) * life, hasSpawned = false });
                }
                fireflyRoot.SetActive(false);
            }

            if (dustRoot == null)
            {
                dustRoot = new GameObject("Bradano_DesertDust"); Object.DontDestroyOnLoad(dustRoot); DesertDust.Clear();
                for (int i = 0; i < 75; i++)
                {
                    GameObject gObj = GameObject.CreatePrimitive(PrimitiveType.Sphere); gObj.name = "DesertDust3D_" + i; Object.Destroy(gObj.GetComponent<Collider>()); gObj.transform.SetParent(dustRoot.transform, false);
                    float scale = Random.Range(0.044f, 0.068f); gObj.transform.localScale = Vector3.one * scale;
                    // No transparency is set up here; the mote starts black, and LateUpdate drives
                    // its brightness through HDR colour values.
                    Material mat = new Material(Shader.Find("HDRP/Unlit")); mat.SetColor("_UnlitColor", Color.black); HDMaterial.ValidateMaterial(mat); MeshRenderer mr = gObj.GetComponent<MeshRenderer>(); mr.sharedMaterial = mat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
                    // Start times are staggered over the 75 motes in the same way as the
                    // fireflies.
                    float life = Random.Range(10f, 16.5f); DesertDust.Add(new FloatingMote3D { tr = gObj.transform, mat = mat, glowLight = null, homePos = Vector3.zero, phase = Random.Range(0f, 6.283f), speed = Random.Range(0.35f, 0.68f), baseScale = scale, lifeDuration = life, lifeTimer = (i / 75f) * life, hasSpawned = false });
                }
                dustRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Creates the 450-particle pool once, all inactive and transparent with no collider, under
        /// a root kept across scene loads.
        /// </summary>
        private static void EnsureExplosionPoolCreated()
        {
            if (explosionPoolRoot != null) return;
            explosionPoolRoot = new GameObject("Bradano_ExplosionAshPool"); Object.DontDestroyOnLoad(explosionPoolRoot); ExplosionPool.Clear();
            for (int i = 0; i < 450; i++)
            {
                GameObject p = GameObject.CreatePrimitive(PrimitiveType.Sphere); p.name = "ExpAsh_" + i; Object.Destroy(p.GetComponent<Collider>()); p.transform.SetParent(explosionPoolRoot.transform, false);
                Material mat = new Material(Shader.Find("HDRP/Unlit")); mat.SetColor("_UnlitColor", Color.clear); mat.SetFloat("_SurfaceType", 1f); mat.SetFloat("_BlendMode", 1f); mat.SetFloat("_EnableFogOnTransparent", 0f); mat.SetFloat("_ZWrite", 0f);
                HDMaterial.ValidateMaterial(mat); mat.renderQueue = 3000 + 75; MeshRenderer mr = p.GetComponent<MeshRenderer>(); mr.sharedMaterial = mat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
                p.SetActive(false); ExplosionPool.Add(new ExplosionParticle3D { tr = p.transform, mat = mat, active = false });
            }
        }

        /// <summary>
        /// Treats an explosion as a robot rocket if the prefab name has one of the listed
        /// substrings, or if any living RadMechAI is within 40 m (1600 is 40 squared).
        /// </summary>
        private static bool IsRobotRocketExplosion(Vector3 pos, GameObject overridePrefab)
        {
            if (overridePrefab != null) { string name = overridePrefab.name.ToLower(); if (name.Contains("missile") || name.Contains("rocket") || name.Contains("radmech") || name.Contains("mech")) return true; }
            if (RoundManager.Instance?.SpawnedEnemies != null)
                for (int i = 0; i < RoundManager.Instance.SpawnedEnemies.Count; i++) { EnemyAI e = RoundManager.Instance.SpawnedEnemies[i]; if (e != null && !e.isEnemyDead && e is RadMechAI) if ((e.transform.position - pos).sqrMagnitude < 1600f) return true; }
            return false;
        }

        /// <summary>
        /// Gates the spawn by weather, repeat and distance, then takes particles from the ring in
        /// two groups. The first group alternates grounded ash (odd i) and burst embers; the second
        /// is a low scatter ring. A normal spawn uses 84 + 55 = 139 slots, and a follow-up within
        /// 0.45 s uses 52 + 34 = 86.
        /// </summary>
        private static void SpawnExplosionEmbersAt(Vector3 p, bool rocket)
        {
            LevelWeatherType wType = TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather : LevelWeatherType.None;
            // Outdoors in rain, storm, fog or flood, nothing spawns; inside the facility,
            // explosions still spawn.
            if ((wType == LevelWeatherType.Rainy || wType == LevelWeatherType.Stormy || wType == LevelWeatherType.Foggy || wType == LevelWeatherType.Flooded) && (GameNetworkManager.Instance?.localPlayerController == null || !GameNetworkManager.Instance.localPlayerController.isInsideFactory)) return;
            float time = Time.time; if (time - lastExplosionSpawnTime < 0.12f && (p - lastExplosionPos).sqrMagnitude < 2.25f) return;
            // Rocket explosions farther than 40 m from the local player are dropped.
            if (rocket && GameNetworkManager.Instance?.localPlayerController != null && ((GameNetworkManager.Instance.localPlayerController.transform.position - p).sqrMagnitude > 1600f)) return;
            EnsureExplosionPoolCreated();
            int count = (time - lastExplosionSpawnTime < 0.45f) ? 52 : 84;
            // With no StartOfRound, -1 makes the raycasts test every layer.
            int collisionMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            // Rays start 0.25 m above the blast, so the floor under the explosion does not count
            // as a blocker.
            Vector3 groundRaycastOrigin = p + Vector3.up * 0.25f; lastExplosionSpawnTime = time; lastExplosionPos = p;
            for (int i = 0; i < count; i++)
            {
                // Takes the next slot even if it is still active; that particle is simply
                // restarted.
                ExplosionParticle3D part = ExplosionPool[explosionPoolCursor]; explosionPoolCursor = (explosionPoolCursor + 1) % ExplosionPool.Count;
                bool grounded = part.isGroundedAsh = (i % 2 == 1); part.landed = false; part.isRobotRocket = rocket; part.isScatterWave = false; part.stuckInWall = false; part.hitCeilingOrWall = false; part.age = 0f; part.phase = Random.Range(0f, 6.283f);
                // Grounded ash is launched up at 4.2 to 8.2 m/s with 1.4 to 4.4 m/s sideways, and
                // lives 9.5 to 14.5 s.
                if (grounded) { Vector2 hD = Random.insideUnitCircle; Vector2 hV = hD.normalized * Random.Range(1.4f, 4.4f); part.pos = p + Vector3.up * 0.25f; part.vel = new Vector3(hV.x, Random.Range(4.2f, 8.2f), hV.y); part.maxAge = Random.Range(9.5f, 14.5f); part.baseScale = Random.Range(0.026f, 0.044f); }
                else { Vector3 bD = Random.onUnitSphere; bD.y = Mathf.Abs(bD.y) * 0.65f + 0.25f; bD.Normalize(); Vector2 hO = Random.insideUnitCircle * Random.Range(0.6f, 2.8f); part.pos = p + new Vector3(hO.x, Random.Range(0.05f, 0.55f), hO.y); Vector3 sD = new Vector3(bD.x, Mathf.Abs(bD.y) * 0.35f + 0.08f, bD.z); part.vel = sD.normalized * Random.Range(2.8f, 6.2f); part.maxAge = Random.Range(8.5f, 13f); part.baseScale = Random.Range(0.02f, 0.036f); }
                // If geometry lies between the raised origin and the spawn point, the particle is
                // put 3 cm off that surface and frozen, so none appear behind walls.
                Vector3 ray = part.pos - groundRaycastOrigin; float rDist = ray.magnitude; if (rDist > 0.02f && Physics.Raycast(groundRaycastOrigin, ray / rDist, out RaycastHit hit, rDist + 0.05f, collisionMask, QueryTriggerInteraction.Ignore)) { part.pos = hit.point + hit.normal * 0.03f; part.stuckInWall = true; part.vel = Vector3.zero; }
                // Alpha starts at 0; the fade in LateUpdate brings it in.
                part.tr.position = part.pos; part.tr.localScale = Vector3.one * part.baseScale; part.mat.SetColor("_UnlitColor", new Color(1f, 0.5f, 0.1f, 0f));
                if (!part.active) activeExplosionCount++; part.active = true; part.tr.gameObject.SetActive(true);
            }
            // Keeps the scatter ring in proportion: 34 with the reduced count, 55 with the full
            // one.
            int scatterCount = count == 52 ? 34 : 55;
            for (int i = 0; i < scatterCount; i++)
            {
                ExplosionParticle3D part = ExplosionPool[explosionPoolCursor]; explosionPoolCursor = (explosionPoolCursor + 1) % ExplosionPool.Count;
                part.isGroundedAsh = false; part.landed = false; part.isRobotRocket = rocket; part.isScatterWave = true; part.stuckInWall = false; part.hitCeilingOrWall = false; part.age = 0f; part.phase = Random.Range(0f, 6.283f);
                // Guards against a zero direction from normalising a point at the circle's centre.
                Vector2 dD = Random.insideUnitCircle.normalized; if (dD.sqrMagnitude < 0.01f) dD = Vector2.right;
                // Scatter particles start 0.35 m out and drift outward slowly at 0.7 to 1.3 m/s
                // with a small rise.
                float s = Random.Range(0.7f, 1.3f); part.pos = p + new Vector3(dD.x * 0.35f, Random.Range(0.12f, 0.45f), dD.y * 0.35f); part.vel = new Vector3(dD.x * s, Random.Range(0.15f, 0.75f), dD.y * s); part.maxAge = Random.Range(8.5f, 13f); part.baseScale = Random.Range(0.02f, 0.036f);
                Vector3 ray = part.pos - groundRaycastOrigin; float rDist = ray.magnitude; if (rDist > 0.02f && Physics.Raycast(groundRaycastOrigin, ray / rDist, out RaycastHit hit, rDist + 0.05f, collisionMask, QueryTriggerInteraction.Ignore)) { part.pos = hit.point + hit.normal * 0.03f; part.stuckInWall = true; part.vel = Vector3.zero; }
                part.tr.position = part.pos; part.tr.localScale = Vector3.one * part.baseScale; part.mat.SetColor("_UnlitColor", new Color(1f, 0.5f, 0.1f, 0f));
                if (!part.active) activeExplosionCount++; part.active = true; part.tr.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// The parameters are bound by name from the patched method. An explosion is ignored only
        /// when kill range, damage range and damage are all negligible, or when the prefab name
        /// marks a stun or flash effect.
        /// </summary>
        [HarmonyPatch(typeof(Landmine), "SpawnExplosion"), HarmonyPostfix]
        private static void OnSpawnExplosion(Vector3 explosionPosition, float killRange = 5f, float damageRange = 6f, int nonLethalDamage = 50, GameObject overridePrefab = null)
        {
            if (killRange <= 0.1f && damageRange <= 0.5f && nonLethalDamage <= 0) return;
            if (overridePrefab != null) { string n = overridePrefab.name.ToLower(); if (n.Contains("stun") || n.Contains("flash")) return; }
            SpawnExplosionEmbersAt(explosionPosition, IsRobotRocketExplosion(explosionPosition, overridePrefab));
        }

        [HarmonyPatch(typeof(Landmine), "Detonate"), HarmonyPostfix]
        private static void OnDetonate(Landmine __instance) { if (__instance != null) SpawnExplosionEmbersAt(__instance.transform.position, false); }

        /// <summary>
        /// Makes up to 10 random tries within ±115° of the flat forward direction, between minDist
        /// and maxDist, at -0.45 to +1.45 m around camera height. Candidates are rejected inside
        /// the ship, under flood water, near entrances, on man-made ground when isKanieMoon is set,
        /// or when anything lies within 28 m overhead. Vector3.zero means no spot was found, and
        /// callers check for it.
        /// </summary>
        private static Vector3 PickSpotAheadOfPlayer(Vector3 camPos, Vector3 flatFwd, float minDist, float maxDist, bool checkEntrance)
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                float angle = Random.Range(-115f, 115f); Vector3 dir = Quaternion.Euler(0f, angle, 0f) * flatFwd; float dist = Random.Range(minDist, maxDist);
                Vector3 candidate = new Vector3(camPos.x + dir.x * dist, camPos.y + Random.Range(-0.45f, 1.45f), camPos.z + dir.z * dist);
                if (StartOfRound.Instance?.shipBounds != null && StartOfRound.Instance.shipBounds.bounds.Contains(candidate)) continue;
                // When the variable is above -50, it is taken as the flood water height, and spots
                // less than 0.35 m above it are rejected.
                if (TimeOfDay.Instance != null && TimeOfDay.Instance.currentLevelWeather == LevelWeatherType.Flooded && TimeOfDay.Instance.currentWeatherVariable > -50f && candidate.y <= TimeOfDay.Instance.currentWeatherVariable + 0.35f) continue;
                if ((checkEntrance || isKanieMoon) && MainEntrancePoints.Count > 0)
                {
                    bool conflicts = false;
                    // The radius is 42 m when isKanieMoon is set (1764) and 18 m otherwise (324).
                    for (int i = 0; i < MainEntrancePoints.Count; i++) { if ((MainEntrancePoints[i] - candidate).sqrMagnitude < (isKanieMoon ? 1764f : 324f)) { conflicts = true; break; } }
                    if (conflicts) continue;
                }
                int collisionMask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
                // Casts down 12 m from 2 m above the candidate to find the surface it floats over.
                if (isKanieMoon && Physics.Raycast(candidate + Vector3.up * 2f, Vector3.down, out RaycastHit g, 12f, collisionMask, QueryTriggerInteraction.Ignore))
                {
                    string hit = (g.collider.gameObject.name + " " + (g.collider.sharedMaterial != null ? g.collider.sharedMaterial.name : "")).ToLower();
                    if (hit.Contains("concrete") || hit.Contains("asphalt") || hit.Contains("metal") || hit.Contains("building") || hit.Contains("warehouse") || hit.Contains("road") || hit.Contains("cement") || hit.Contains("rail") || hit.Contains("track") || hit.Contains("container") || hit.Contains("hangar") || hit.Contains("floor")) continue;
                }
                // Only spots with open sky above are accepted; this keeps motes out from under
                // roofs and overhangs.
                if (!Physics.Raycast(candidate, Vector3.up, 28f, collisionMask, QueryTriggerInteraction.Ignore)) return candidate;
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Classifies the level once by substrings of its lowercased planet and scene name. Snow is
        /// tested first, forest excludes snow, and desert is whatever is neither of those nor a
        /// water name. Entrance points are collected only for restricted levels.
        /// </summary>
        private static void DetectPlanetType()
        {
            if (levelInitialized || StartOfRound.Instance?.currentLevel == null) return;
            levelInitialized = true; string pName = (StartOfRound.Instance.currentLevel.PlanetName + " " + StartOfRound.Instance.currentLevel.sceneName).ToLower();
            // Certain names switch every effect flag off, and no further classification runs.
            if (pName.Contains("gordion") || pName.Contains("company")) { isSnowMoon = false; isForestMoon = false; isDesertMoon = false; isEntranceRestrictedMoon = false; isKanieMoon = false; isAuroraTonight = false; isFirefliesTonight = false; return; }
            isSnowMoon = pName.Contains("dine") || pName.Contains("rend") || pName.Contains("titan") || pName.Contains("snow") || pName.Contains("winter") || pName.Contains("frost") || pName.Contains("glacier") || pName.Contains("tundra") || pName.Contains("arctic") || pName.Contains("blizzard") || pName.Contains("polar") || pName.Contains("frozen");
            isForestMoon = !isSnowMoon && (pName.Contains("vow") || pName.Contains("march") || pName.Contains("adamance") || pName.Contains("kanie") || pName.Contains("forest") || pName.Contains("woods") || pName.Contains("jungle") || pName.Contains("swamp") || pName.Contains("grove") || pName.Contains("meadow") || pName.Contains("valley") || pName.Contains("overgrown") || pName.Contains("moss") || pName.Contains("flora") || pName.Contains("grass") || pName.Contains("green") || pName.Contains("lake") || pName.Contains("river"));
            bool isWater = pName.Contains("liquid") || pName.Contains("ocean") || pName.Contains("aqua") || pName.Contains("island") || pName.Contains("sea");
            isDesertMoon = !isSnowMoon && !isForestMoon && !isWater; isKanieMoon = pName.Contains("kanie");
            isEntranceRestrictedMoon = isKanieMoon || pName.Contains("assurance") || pName.Contains("offense") || pName.Contains("experimentation");
            MainEntrancePoints.Clear(); if (isEntranceRestrictedMoon) { foreach (EntranceTeleport e in Object.FindObjectsOfType<EntranceTeleport>()) { if (e != null && e.isEntranceToBuilding) MainEntrancePoints.Add(e.transform.position); } }
            // Seeded from the map seed, so the same seed always gives the same aurora decision,
            // about a 50% chance on snow levels.
            System.Random dailySeedRand = new System.Random(StartOfRound.Instance.randomMapSeed ^ 48271);
            isAuroraTonight = isSnowMoon && dailySeedRand.Next(0, 100) < 50; isFirefliesTonight = isForestMoon;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate"), HarmonyPostfix]
        private static void OnLateUpdate(PlayerControllerB __instance)
        {
            // LateUpdate runs on every player object, and the host also owns the unclaimed ones.
            // Only the local player's drives the effects.
            if (!__instance.IsOwner || __instance != GameNetworkManager.Instance?.localPlayerController) return;
            Scene activeScene = SceneManager.GetActiveScene(); string sName = activeScene.name;
            // On boot or menu scenes, or without a camera, all effect roots are hidden and nothing
            // else runs.
            if (StartOfRound.Instance == null || sName.Contains("Init") || sName.Contains("MainMenu") || __instance.gameplayCamera == null) { if (auroraRoot != null) auroraRoot.SetActive(false); if (fireflyRoot != null) fireflyRoot.SetActive(false); if (dustRoot != null) dustRoot.SetActive(false); return; }

            // Classification runs first, so the flags are ready for this frame; the Ensure calls
            // do nothing after their first run.
            DetectPlanetType(); EnsureAuroraCreated(); EnsureFirefliesAndDesertDustCreated(); EnsureExplosionPoolCreated();
            Camera cam = __instance.gameplayCamera; Vector3 camPos = cam.transform.position;
            // Falls back to world forward when the camera looks almost straight up or down and the
            // flattened vector is near zero.
            Vector3 flatLook = new Vector3(cam.transform.forward.x, 0f, cam.transform.forward.z); Vector3 flatFwd = flatLook.normalized; if (flatFwd.sqrMagnitude < 0.01f) flatFwd = Vector3.forward;

            LevelWeatherType weather = TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather : LevelWeatherType.None;
            // Outdoors in wet weather, the method returns before any effect below is touched this
            // frame.
            if ((weather == LevelWeatherType.Rainy || weather == LevelWeatherType.Stormy || weather == LevelWeatherType.Foggy || weather == LevelWeatherType.Flooded) && (GameNetworkManager.Instance?.localPlayerController == null || !GameNetworkManager.Instance.localPlayerController.isInsideFactory)) return;

            float timeNow = Time.time, deltaT = Time.deltaTime;
            float normTOD = TimeOfDay.Instance != null ? TimeOfDay.Instance.normalizedTimeOfDay : 0f;
            LevelWeatherType currentWeather = TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather : LevelWeatherType.None;
            // Falls back to the level's own weather when the time-of-day weather reads None.
            if (currentWeather == LevelWeatherType.None && StartOfRound.Instance.currentLevel != null) currentWeather = StartOfRound.Instance.currentLevel.currentWeather;
            bool eclipsed = currentWeather == LevelWeatherType.Eclipsed;

            if (!auroraAnchorSet) { auroraWorldAnchor = StartOfRound.Instance.elevatorTransform != null ? StartOfRound.Instance.elevatorTransform.position : camPos; auroraAnchorSet = true; }
            // Visibility ramps from 0 to 1 as the normalised time goes from 0.54 to 0.70; at 0.62
            // it is 0.5.
            float auroraVis = (isAuroraTonight && !eclipsed && !__instance.isInsideFactory && normTOD > 0.54f) ? Mathf.Clamp01((normTOD - 0.54f) / 0.16f) : 0f;

            if (auroraRoot != null)
            {
                bool showAurora = auroraVis > 0.01f; auroraRoot.SetActive(showAurora);
                if (showAurora)
                {
                    // The original far clip is saved once, then raised to at least 1.5 times it,
                    // or 880, so the distant bands are not clipped.
                    if (origFarClip < 0f) origFarClip = cam.farClipPlane; float aFC = Mathf.Max(origFarClip * 1.5f, 880f); if (cam.farClipPlane < aFC) cam.farClipPlane = aFC;
                    // The root follows 45% of the camera's horizontal offset and 25% of its
                    // vertical offset from the anchor, so the bands move less than the player and
                    // read as far away.
                    Vector3 off = camPos - auroraWorldAnchor; auroraRoot.transform.position = auroraWorldAnchor + new Vector3(off.x * 0.45f, off.y * 0.25f, off.z * 0.45f);
                    // Each band pulses between 0.6 and 1.0 of the visibility, at its own rate and
                    // phase.
                    for (int i = 0; i < AuroraMats.Count; i++) AuroraMats[i].SetColor("_UnlitColor", Color.white * (auroraVis * (0.8f + Mathf.Sin(timeNow * (0.45f + i * 0.12f) + i * 1.6f) * 0.2f)));
                }
            }

            bool showFf = isFirefliesTonight && currentWeather != LevelWeatherType.Stormy && !__instance.isInsideFactory && !__instance.isPlayerDead && normTOD >= 0.45f;
            if (fireflyRoot != null)
            {
                fireflyRoot.SetActive(showFf);
                if (showFf)
                {
                    // Counts as wet when underwater or when the drowning timer has dropped below
                    // 0.99.
                    bool isWetEnv = __instance.isUnderwater || (StartOfRound.Instance != null && StartOfRound.Instance.drowningTimer < 0.99f);
                    for (int i = 0; i < Fireflies.Count; i++)
                    {
                        FloatingMote3D f = Fireflies[i];
                        // An unplaced firefly is hidden while wet. With isKanieMoon set and no
                        // spot found, it is hidden and tried again next frame; otherwise it falls
                        // back to 10 m ahead and 1.8 m up.
                        if (!f.hasSpawned) { if (isWetEnv) { f.tr.gameObject.SetActive(false); continue; } f.tr.gameObject.SetActive(true); Vector3 spot = PickSpotAheadOfPlayer(camPos, flatFwd, 8.5f, 22f, false); if (spot == Vector3.zero && isKanieMoon) { f.tr.gameObject.SetActive(false); continue; } f.homePos = spot == Vector3.zero ? camPos + flatFwd * 10f + Vector3.up * 1.8f : spot; f.tr.position = f.homePos; f.hasSpawned = true; }
                        f.lifeTimer += deltaT;
                        // At end of life it gets a new duration and a new spot, and starts black
                        // and unlit so it does not flash at the new place.
                        if (f.lifeTimer >= f.lifeDuration) { f.lifeTimer = 0f; f.lifeDuration = Random.Range(12f, 19f); if (isWetEnv) { f.hasSpawned = false; f.tr.gameObject.SetActive(false); } else { f.tr.gameObject.SetActive(true); Vector3 spot = PickSpotAheadOfPlayer(camPos, flatFwd, 8.5f, 22f, false); if (spot == Vector3.zero && isKanieMoon) { f.tr.gameObject.SetActive(false); } else { f.homePos = spot == Vector3.zero ? camPos + flatFwd * 10f + Vector3.up * 1.8f : spot; f.tr.position = f.homePos; f.mat.SetColor("_UnlitColor", Color.black); if (f.glowLight != null) f.glowLight.intensity = 0f; } } }
                        else { float lN = f.lifeTimer / f.lifeDuration; float lC = Mathf.Sin(lN * Mathf.PI); float fl = 0.65f + 0.35f * Mathf.Sin(timeNow * 1.4f + f.phase), v = lC * fl; f.tr.position = f.homePos + new Vector3(Mathf.Sin(timeNow * f.speed + f.phase) * 1.5f, Mathf.Sin(timeNow * f.speed * 1.25f + f.phase * 0.8f) * 0.45f, Mathf.Cos(timeNow * f.speed * 0.9f + f.phase) * 1.5f); f.tr.localScale = Vector3.one * (f.baseScale * Mathf.Clamp01(v * 1.15f)); Color lC2 = Color.Lerp(new Color(1.4f, 2.5f, 0.35f, 1.0f), new Color(2.5f, 3.0f, 0.5f, 1.0f), fl) * (v * 1.45f); lC2.a = v; f.mat.SetColor("_UnlitColor", lC2); if (f.glowLight != null) f.glowLight.intensity = 12f * v; }
                    }
                }
            }

            // The evening factor is 1 until 0.52 of the day, then falls linearly to 0 at 0.66; at
            // 0.59 it is 0.5.
            float eveF = normTOD > 0.52f ? 1f - Mathf.Clamp01((normTOD - 0.52f) / 0.14f) : 1f;
            bool showD = isDesertMoon && currentWeather != LevelWeatherType.Rainy && currentWeather != LevelWeatherType.Stormy && currentWeather != LevelWeatherType.Foggy && currentWeather != LevelWeatherType.Flooded && !__instance.isInsideFactory && !__instance.isPlayerDead && !StartOfRound.Instance.inShipPhase && eveF > 0.005f;
            if (dustRoot != null)
            {
                dustRoot.SetActive(showD);
                if (showD)
                {
                    bool isEx = !eclipsed && (StartOfRound.Instance.currentLevel.PlanetName.ToLower().Contains("experimentation") || StartOfRound.Instance.currentLevel.PlanetName.ToLower().Contains("artifice"));
                    // Eclipse uses all 75 motes at 1.35 times brightness; the two named levels use
                    // 24, others 42. The evening factor scales the brightness.
                    int aDC = eclipsed ? 75 : (isEx ? 24 : 42); float dMul = (eclipsed ? 1.35f : 1f) * eveF;
                    for (int i = 0; i < DesertDust.Count; i++)
                    {
                        // Only the first aDC motes are used; the rest are switched off.
                        FloatingMote3D d = DesertDust[i]; bool active = i < aDC; if (d.tr.gameObject.activeSelf != active) d.tr.gameObject.SetActive(active);
                        if (!active) continue;
                        // The entrance check applies only on restricted levels; a failed search
                        // falls back to 10 m ahead and 1.8 m up.
                        if (!d.hasSpawned) { d.homePos = PickSpotAheadOfPlayer(camPos, flatFwd, 6.5f, 22f, isEntranceRestrictedMoon); if (d.homePos == Vector3.zero) d.homePos = camPos + flatFwd * 10f + Vector3.up * 1.8f; d.tr.position = d.homePos; d.hasSpawned = true; }
                        d.lifeTimer += deltaT;
                        if (d.lifeTimer >= d.lifeDuration) { d.lifeTimer = 0f; d.lifeDuration = Random.Range(10f, 16.5f); d.homePos = PickSpotAheadOfPlayer(camPos, flatFwd, 6.5f, 22f, isEntranceRestrictedMoon); if (d.homePos == Vector3.zero) d.homePos = camPos + flatFwd * 10f + Vector3.up * 1.8f; d.tr.position = d.homePos; d.mat.SetColor("_UnlitColor", Color.black); }
                        else { float lN = d.lifeTimer / d.lifeDuration, lC = lN < 0.12f ? lN / 0.12f : Mathf.Cos((lN - 0.12f) / 0.88f * (Mathf.PI / 2f)); float fl = 0.65f + 0.35f * Mathf.Sin(timeNow * 1.4f + d.phase), v = lC * fl * dMul; d.tr.position = d.homePos + new Vector3(Mathf.Sin(timeNow * d.speed + d.phase) * 1.6f, Mathf.Sin(timeNow * d.speed * 1.25f + d.phase * 0.8f) * 0.45f, Mathf.Cos(timeNow * d.speed * 0.9f + d.phase) * 1.6f); d.tr.localScale = Vector3.one * (d.baseScale * Mathf.Clamp01(v * 1.15f)); d.mat.SetColor("_UnlitColor", Color.Lerp(new Color(2.4f, 0.95f, 0.28f, 1.0f), new Color(3.2f, 1.45f, 0.42f, 1.0f), fl) * (v * 1.65f)); }
                    }
                }
            }

            // The hit structs are reused by every particle below.
            int collisionMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault; RaycastHit rH = new RaycastHit(), gH = new RaycastHit();

            if (activeExplosionCount > 0)
            {
                for (int i = 0; i < ExplosionPool.Count; i++)
                {
                    ExplosionParticle3D p = ExplosionPool[i];
                    if (!p.active) continue;
                    // Rocket particles more than 40 m from the camera are hidden but keep ageing,
                    // so they still expire on time.
                    bool isLD = p.isRobotRocket && (p.pos - camPos).sqrMagnitude > 1600f; if (p.tr.gameObject.activeSelf != !isLD) p.tr.gameObject.SetActive(!isLD);
                    p.age += deltaT;
                    // An expired particle is retired, and the counter is kept from going below
                    // zero.
                    if (p.age >= p.maxAge) { if (p.active) activeExplosionCount = Mathf.Max(0, activeExplosionCount - 1); p.active = false; p.tr.gameObject.SetActive(false); continue; }
                    if (isLD) continue;
                    // The fade rises over the first 6% of life, holds until 35%, then falls as a
                    // power curve; at 67.5% of life it is 0.5^1.6, about 0.33.
                    float age01 = p.age / p.maxAge, fade = Mathf.Clamp01(age01 / 0.06f) * Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(0f, (age01 - 0.35f) / 0.65f)), 1.6f);
                    if (p.isGroundedAsh)
                    {
                        // Ash falls at 1.85 m/s² and eases toward -0.68 m/s, or toward -0.14 m/s
                        // after touching a ceiling or wall, with sideways drag and sway. After
                        // 0.45 s, a falling particle that finds ground within this step lands 1.8
                        // cm above it. Otherwise a ray along the step reflects it at 45% speed,
                        // and a downward-facing hit sends it down at 1.1 to 1.8 m/s.
                        if (!p.landed) { if (p.hitCeilingOrWall) p.vel.y = Mathf.Lerp(p.vel.y, -0.14f, deltaT * 2.4f); else { p.vel += Vector3.down * 1.85f * deltaT; if (p.vel.y < -0.68f) p.vel.y = Mathf.Lerp(p.vel.y, -0.68f, deltaT * 6f); } p.vel.x *= Mathf.Clamp01(1f - deltaT * 2.4f); p.vel.z *= Mathf.Clamp01(1f - deltaT * 2.4f); Vector3 nextP = p.pos + (p.vel + new Vector3(Mathf.Sin(timeNow * 2.1f + p.phase) * 0.28f, 0f, Mathf.Cos(timeNow * 1.8f + p.phase) * 0.28f)) * deltaT; if (p.age > 0.45f && p.vel.y < 0f && Physics.Raycast(p.pos, Vector3.down, out rH, Mathf.Abs(p.vel.y * deltaT) + 0.08f, collisionMask, QueryTriggerInteraction.Ignore)) { p.pos = rH.point + Vector3.up * 0.018f; p.landed = true; } else { Vector3 fS = nextP - p.pos; float fD = fS.magnitude; if (fD > 0.001f && Physics.Raycast(p.pos, fS / fD, out rH, fD + 0.03f, collisionMask, QueryTriggerInteraction.Ignore)) { p.pos = rH.point + rH.normal * 0.03f; p.hitCeilingOrWall = true; p.vel = Vector3.Reflect(p.vel, rH.normal) * 0.45f; if (rH.normal.y < -0.2f) p.vel.y = Random.Range(-1.8f, -1.1f); } else p.pos = nextP; } }
                        // Every third particle is dark soot; the rest glow from dull ash to hot
                        // orange by pulse, which reaches 0 at about 74% of life.
                        float pulse = Mathf.Clamp01(1f - age01 * 1.35f) * (0.7f + 0.3f * Mathf.Sin(timeNow * 3.5f + p.phase)); Color c = (i % 3 == 0) ? new Color(0.025f, 0.025f, 0.025f, fade) : Color.Lerp(new Color(0.16f, 0.13f, 0.11f, fade), new Color(2.8f, 0.65f, 0.1f, fade), pulse); c.a = fade; p.mat.SetColor("_UnlitColor", c); p.tr.position = p.pos; p.tr.localScale = Vector3.one * p.baseScale * (0.5f + fade * 0.5f);
                    }
                    else
                    {
                        // Scatter particles keep most of their speed (0.24 damping per second),
                        // while burst embers slow quickly (2.6 per second).
                        p.vel *= Mathf.Clamp01(1f - deltaT * (p.isScatterWave ? 0.24f : 2.6f)); p.pos += p.vel * deltaT;
                        // Frozen particles stay put; the others sway, and bursts also sink 0.055 m
                        // per second of age.
                        Vector3 fP = p.stuckInWall ? p.pos : p.pos + new Vector3(Mathf.Sin(timeNow * 0.65f + p.phase) * 0.25f, Mathf.Sin(timeNow * 0.75f + p.phase * 1.3f) * 0.28f - (p.isScatterWave ? 0f : p.age * 0.055f), Mathf.Cos(timeNow * 0.6f + p.phase) * 0.25f);
                        // A short downward probe keeps the shown position at least 4 cm above
                        // nearby ground.
                        if (Physics.Raycast(p.pos + Vector3.up * 0.2f, Vector3.down, out gH, 0.35f, collisionMask, QueryTriggerInteraction.Ignore) && fP.y < gH.point.y + 0.04f) fP.y = gH.point.y + 0.04f;
                        p.tr.position = fP;
                        // Here the pulse reaches 0 at 80% of life; every third particle is again
                        // drawn as dark soot.
                        float pulse = Mathf.Clamp01(1f - age01 * 1.25f) * (0.75f + 0.25f * Mathf.Sin(timeNow * 4.2f + p.phase)); Color c = (i % 3 == 0) ? new Color(0.03f, 0.03f, 0.03f, fade) : Color.Lerp(new Color(0.38f, 0.32f, 0.28f, fade), new Color(3.2f, 1.15f, 0.22f, fade), pulse); c.a = fade; p.mat.SetColor("_UnlitColor", c); p.tr.localScale = Vector3.one * p.baseScale * (0.45f + fade * 0.55f);
                    }
                }
            }
        }

        /// <summary>
        /// After level objects are set up, cancels a boosted prop spawn that points at a pumpkin
        /// prefab, and gives every pumpkin entry an amount curve of zero.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "SetLevelObjectVariables"), HarmonyPostfix]
        private static void BlockGiantPumpkinEvent(RoundManager __instance)
        {
            if (__instance == null || __instance.currentLevel == null || __instance.currentLevel.spawnableOutsideObjects == null) return;
            // An index of -1 means no prop type gets the boosted rate.
            SpawnableOutsideObjectWithRarity[] arr = __instance.currentLevel.spawnableOutsideObjects; int idx = __instance.increasedMapPropSpawnRateIndex;
            if (idx >= 0 && idx < arr.Length && arr[idx] != null && arr[idx].spawnableObject.prefabToSpawn != null)
            {
                string n = arr[idx].spawnableObject.prefabToSpawn.name.ToLower();
                if (n.Contains("pumpkin")) __instance.increasedMapPropSpawnRateIndex = -1;
            }
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] == null || arr[i].spawnableObject.prefabToSpawn == null) continue;
                string n = arr[i].spawnableObject.prefabToSpawn.name.ToLower();
                // Both keys are 0, so the curve returns 0 for any input from 0 to 1.
                if (n.Contains("pumpkin")) arr[i].randomAmount = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 0));
            }
        }
    }
}
