// Stand-in for the game the plug-in patches and for its networking library: the classes and fields the
// plug-in reads, with plain method bodies. The patched methods are kept out of inlining, so Harmony can patch them.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using GameNetcodeStuff;
using Unity.Netcode;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// In this stub any code can set IsOwner, while in Netcode for GameObjects the library sets
        /// it from the owner of the network object.
        /// </summary>
        public bool IsOwner { get; set; }
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public Camera gameplayCamera;
        public CharacterController thisController;
        public bool isInsideFactory, isInHangarShipRoom, isPlayerDead, isUnderwater, isPlayerControlled;
        private Vector3 playerPushForce;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate() { }
    }
}

public enum LevelWeatherType { None, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class EndOfGameStats
{
    public int daysSpent;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SpawnableOutsideObject : ScriptableObject
{
    public GameObject prefabToSpawn;
}

public class SpawnableOutsideObjectWithRarity
{
    public SpawnableOutsideObject spawnableObject;
    public AnimationCurve randomAmount;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName, sceneName;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public SpawnableOutsideObjectWithRarity[] spawnableOutsideObjects;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public SelectableLevel currentLevel;
    public Transform elevatorTransform;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public bool inShipPhase;
    public Collider shipBounds;
    public float drowningTimer = 1f, shoveSensitivity;
    public int randomMapSeed, collidersAndRoomMaskAndDefault = -1;
    public PlayerControllerB[] allPlayerScripts;

    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public LocalVolumetricFog indoorFog;
    public SelectableLevel currentLevel;
    public int increasedMapPropSpawnRateIndex = -1;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    private void Awake() { Instance = this; }

    // The position of the first active entrance on the asked side, or zero when there is none.
    public static Vector3 FindMainEntrancePosition(bool getTeleportPosition, bool getOutsideEntrance)
    {
        EntranceTeleport e = Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(x => x.isEntranceToBuilding == getOutsideEntrance);
        return e != null ? e.transform.position : Vector3.zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel) { currentLevel = newLevel; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevelObjectVariables() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc() { }
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public float normalizedTimeOfDay, currentWeatherVariable;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;

    private void Awake() { Instance = this; }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName;

    private void Awake() { Instance = this; }
}

public class HUDManager : MonoBehaviour
{
    public float flashFilter;
    public Volume flashbangScreenFilter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class AISearchRoutine
{
    public bool inProgress;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead, isOutside, inSpecialAnimation;
    public PlayerControllerB targetPlayer;
    public float stunNormalizedTimer;
    public int currentBehaviourStateIndex;
    public AISearchRoutine searchForPlayers = new AISearchRoutine();
    public Vector3 destination;

    public void StopSearch(AISearchRoutine routine, bool clear) { routine.inProgress = false; }
    public bool SetDestinationToPosition(Vector3 position, bool checkForPath) { destination = position; return true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DoAIInterval() { }
}

public class FlowermanAI : EnemyAI { }

public class RadMechAI : EnemyAI { }

public class MaskedPlayerEnemy : EnemyAI
{
    public bool ventAnimationFinished;
    public Transform stareAtTransform;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval() { base.DoAIInterval(); }
}

public class KiwiBabyItem : MonoBehaviour
{
    private float screamTimer;
    private bool countingScreamTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class FlashlightItem : MonoBehaviour
{
    public Light flashlightBulb, flashlightBulbGlow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchFlashlight(bool on) { }
}

public class EntranceTeleport : MonoBehaviour
{
    public bool isEntranceToBuilding;
}

public class Landmine : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, float killRange = 5f, float damageRange = 6f, int nonLethalDamage = 50, GameObject overridePrefab = null) { }

    // The mine's blast goes through SpawnExplosion, so both patched methods report it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detonate() { SpawnExplosion(transform.position); }
}
