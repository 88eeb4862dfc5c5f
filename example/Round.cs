using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace AtmosphericOverhaul.Example
{
    /// <summary>
    /// The host's part: loads the plug-in through the loader and builds one round of the game, the way the
    /// game lays out a level, then drives it frame by frame.
    /// </summary>
    public class Round
    {
        public SelectableLevel level;
        public StartOfRound startOfRound;
        public RoundManager roundManager;
        public TimeOfDay timeOfDay;
        public PlayerControllerB player;
        public HUDManager hud;
        public Light sun;
        public Fog outdoorFog;

        public static void LoadPlugin() => Chainloader.LoadPlugins(Path.Combine(Path.GetDirectoryName(typeof(Round).Assembly.Location), "AtmosphericOverhaul.dll"));

        private static T Make<T>(string name, Vector3 position) where T : Component, new()
        {
            var go = new GameObject(name);
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        public static Round Build(string planet, LevelWeatherType weather, string saveFile = "SaveFile1", int days = 0, int seed = 1)
        {
            SceneManager.LoadScene("Level");
            var r = new Round { level = ScriptableObject.CreateInstance<SelectableLevel>() };
            r.level.PlanetName = planet; r.level.sceneName = planet.Split(' ').Last(); r.level.currentWeather = weather;
            r.timeOfDay = Make<TimeOfDay>("TimeOfDay", Vector3.zero); r.timeOfDay.currentLevelWeather = weather; r.timeOfDay.currentWeatherVariable = -100f;
            var ship = Make<BoxCollider>("Ship", Vector3.zero); ship.size = new Vector3(12f, 6f, 20f); ship.enabled = false;
            r.startOfRound = Make<StartOfRound>("StartOfRound", Vector3.zero);
            r.startOfRound.currentLevel = r.level; r.startOfRound.gameStats.daysSpent = days; r.startOfRound.randomMapSeed = seed; r.startOfRound.shoveSensitivity = 0.5f;
            r.startOfRound.elevatorTransform = ship.transform; r.startOfRound.shipBounds = ship;
            r.roundManager = Make<RoundManager>("RoundManager", Vector3.zero);
            r.roundManager.indoorFog = Make<LocalVolumetricFog>("IndoorFog", new Vector3(0f, -200f, 0f)); r.roundManager.indoorFog.parameters.meanFreePath = 20f;

            r.player = Make<PlayerControllerB>("Player", new Vector3(0f, 0f, 30f));
            r.player.IsOwner = true; r.player.isPlayerControlled = true;
            r.player.thisController = r.player.gameObject.AddComponent<CharacterController>();
            r.player.gameplayCamera = Make<Camera>("PlayerCamera", Vector3.zero);
            r.player.gameplayCamera.transform.SetParent(r.player.transform, false); r.player.gameplayCamera.transform.position += Vector3.up * 1.7f;
            // The host also owns the player slots nobody has claimed; they wait below the map with their own cameras.
            var unclaimed = Make<PlayerControllerB>("UnclaimedPlayer", new Vector3(0f, -500f, 0f));
            unclaimed.IsOwner = true; unclaimed.gameplayCamera = Make<Camera>("UnclaimedCamera", unclaimed.transform.position);
            r.startOfRound.allPlayerScripts = new[] { r.player, unclaimed };
            var network = Make<GameNetworkManager>("GameNetworkManager", Vector3.zero);
            network.localPlayerController = r.player; network.currentSaveFileName = saveFile;

            r.sun = Make<Light>("SunLight", Vector3.zero);
            r.sun.type = LightType.Directional; r.sun.intensity = 10f; r.sun.shadows = LightShadows.Soft; r.sun.color = new Color(1f, 0.95f, 0.9f);
            r.sun.transform.rotation = Quaternion.LookRotation(-new Vector3(0.5f, 0.6f, 0.8f), Vector3.up);
            r.outdoorFog = Volumed<Fog>("Sky and Fog Global Volume");
            r.outdoorFog.meanFreePath.Override(40f);
            r.hud = Make<HUDManager>("HUD", Vector3.zero);
            r.hud.flashbangScreenFilter = r.hud.gameObject.AddComponent<Volume>();
            r.hud.flashbangScreenFilter.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            r.hud.flashbangScreenFilter.profile.Add<ColorAdjustments>();
            Make<EntranceTeleport>("MainEntrance", new Vector3(60f, 0f, 60f)).isEntranceToBuilding = true;
            Make<EntranceTeleport>("MainEntranceInside", new Vector3(0f, -200f, 10f));
            return r;
        }

        /// <summary>A global volume on its own object whose profile holds one component of type T.</summary>
        public static T Volumed<T>(string name) where T : VolumeComponent, new()
        {
            var v = Make<Volume>(name, Vector3.zero);
            v.isGlobal = true; v.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>(); v.sharedProfile.name = name;
            return v.sharedProfile.Add<T>();
        }

        /// <summary>What the game calls when a round starts and its level is generated.</summary>
        public void Start()
        {
            startOfRound.Start();
            roundManager.LoadNewLevel(startOfRound.randomMapSeed, level);
            roundManager.SetLevelObjectVariables();
            roundManager.FinishGeneratingNewLevelClientRpc();
        }

        /// <summary>One frame: time advances, then every player's Update, the HUD's Update and every player's LateUpdate run.</summary>
        public void Frame(float deltaTime = 0.05f)
        {
            Time.deltaTime = deltaTime; Time.time += deltaTime;
            foreach (var p in startOfRound.allPlayerScripts) p.Update();
            hud.Update();
            foreach (var p in startOfRound.allPlayerScripts) p.LateUpdate();
        }

        /// <summary>How many active objects carry a renderer whose name starts with prefix.</summary>
        public static int Shown(string prefix) => Object.FindObjectsOfType<Renderer>().Count(x => x.gameObject.name.StartsWith(prefix));

        /// <summary>How many pixels of a texture are more than half opaque.</summary>
        public static int LitPixels(Texture2D t) => Enumerable.Range(0, t.width * t.height).Count(i => t.GetPixel(i % t.width, i / t.width).a > 0.5f);

        public static T Find<T>(string name) where T : Component => Object.FindObjectsOfType<T>().FirstOrDefault(x => x.gameObject.name == name);
    }
}
