// Stand-in for the game's own classes (Assembly-CSharp) that the plug-in names: boot, main menu,
// levels (flat floor, NavMesh, level points, players, valuables), the enemy and valuable directors,
// the enemy framework the plug-in builds on, the player parts it reads, and SemiFunc.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

// Stand-in-only entry point for the start and the tests.
public static class GameHost
{
    // The level valuable pool (vanilla prefabs made at boot); REPOLib's Valuables.AllValuables reads it.
    public static readonly List<PrefabRef> Valuables = new();
    // The vanilla enemy setups per tier, copied into each EnemyDirector.
    internal static readonly List<EnemySetup>[] Tiers = { new(), new(), new() };
    // "Sound Effects", "Enemies", "SFX", "Microphone".
    internal static AudioMixerGroup[] Mixers;
    static GameObject storage;

    // Makes the persistent objects, the prefabs and the main menu scene; later calls do nothing.
    public static void Boot()
    {
        if (RunManager.instance) return;
        Mixers = new[] { "Sound Effects", "Enemies", "SFX", "Microphone" }.Select(n => new AudioMixerGroup(n)).ToArray();
        // Prefabs sit under an inactive root that survives scene loads, so they never run.
        storage = new GameObject("Game Prefabs"); storage.SetActive(false); Object.DontDestroyOnLoad(storage);
        string[][] enemies = { new[] { "Animal", "Vermin", "Drifter" }, new[] { "Watcher", "Howler", "Prowler" }, new[] { "Brute", "Warden", "Reaper" } };
        for (int tier = 0; tier < 3; tier++)
            foreach (var n in enemies[tier])
            {
                var setup = ScriptableObject.CreateInstance<EnemySetup>(); setup.name = "Enemy - " + n;
                setup.spawnObjects.Add(new PrefabRef<GameObject>(EnemyPrefab(setup.name, tier)));
                Tiers[tier].Add(setup);
            }
        ValuablePrefab("Valuable Diamond", ValuableVolume.Type.Tiny, 800, 1400, .4f, .15f);
        ValuablePrefab("Valuable Vase", ValuableVolume.Type.Small, 500, 1000, 1, .3f);
        ValuablePrefab("Valuable Television", ValuableVolume.Type.Medium, 1500, 3000, 3, .5f);
        var game = new GameObject("Game Manager"); Object.DontDestroyOnLoad(game);
        game.AddComponent<GameManager>(); game.AddComponent<RunManager>(); game.AddComponent<StatsManager>(); game.AddComponent<MenuManager>();
        game.AddComponent<TutorialDirector>(); game.AddComponent<Materials>(); game.AddComponent<PostProcessing>();
        Child("Camera Overlay", game.transform).AddComponent<Camera>().targetTexture = new RenderTexture(640, 360, 24);
        RunManager.instance.Load(RunManager.ChangeLevelType.MainMenu);
    }

    public static void PlayLevel() => RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);

    internal static GameObject Child(string name, Transform parent, Vector3 at = default)
    {
        var g = new GameObject(name); g.transform.SetParent(parent, false); g.transform.localPosition = at; return g;
    }

    // The shape every enemy prefab has (Factory.Build relies on it): EnemyParent root, its EnableObject
    // holding the controller (Enemy and its parts) and the body (EnemyRigidbody following the controller),
    // plus parts Build strips (animator, audio, renderers, a second capsule, another top-level child).
    static GameObject EnemyPrefab(string name, int tier)
    {
        var root = Child(name, storage.transform);
        var parent = root.AddComponent<EnemyParent>(); parent.enemyName = name.Substring(8); parent.difficulty = (EnemyParent.Difficulty)tier;
        parent.EnableObject = Child("Enable", root.transform);
        var c = Child("Controller", parent.EnableObject.transform);
        var e = c.AddComponent<Enemy>(); e.Type = (EnemyType)tier;
        c.AddComponent<EnemyHealth>().health = 60 + 60 * tier;
        c.AddComponent<EnemyStateSpawn>(); c.AddComponent<EnemyStateDespawn>(); c.AddComponent<EnemyStateStunned>(); c.AddComponent<EnemyVision>();
        c.AddComponent<EnemyOnScreen>(); c.AddComponent<EnemyPlayerDistance>(); c.AddComponent<EnemyPlayerRoom>(); c.AddComponent<NavMeshAgent>();
        c.AddComponent<EnemyNavMeshAgent>().updateRotation = true; c.AddComponent<EnemyJump>(); c.AddComponent<PhotonView>(); c.AddComponent<Animator>();
        var follow = Child("Follow Target", c.transform, new Vector3(0, .6f, 0));
        var body = Child("Rigidbody", parent.EnableObject.transform, follow.transform.localPosition); body.layer = LayerMask.NameToLayer("PhysGrabObject");
        var rb = body.AddComponent<EnemyRigidbody>(); rb.followTarget = follow.transform; rb.physGrabObject = body.AddComponent<PhysGrabObject>();
        body.AddComponent<Rigidbody>(); body.AddComponent<NotValuableObject>(); body.AddComponent<PhysGrabObjectImpactDetector>(); body.AddComponent<AudioSource>();
        var box = body.AddComponent<BoxCollider>(); box.isTrigger = true; box.center = new Vector3(0, -.55f, 0); box.size = new Vector3(.5f, .2f, .5f);
        body.AddComponent<EnemyGrounded>().boxCollider = box;
        var mesh = GameObject.CreatePrimitive(PrimitiveType.Sphere); mesh.name = "Mesh"; Object.DestroyImmediate(mesh.GetComponent<Collider>()); mesh.transform.SetParent(body.transform, false);
        e.CenterTransform = e.KillLookAtTransform = e.CustomValuableSpawnTransform = Child("Center", body.transform).transform;
        for (int i = 0; i < 2; i++)
        {
            var col = Child(i == 0 ? "Collider" : "Collider Head", body.transform, new Vector3(0, .4f * i, 0)); col.layer = body.layer;
            var cap = col.AddComponent<CapsuleCollider>(); cap.radius = .3f; cap.height = 1.2f;
            col.AddComponent<PhysGrabObjectCollider>(); col.AddComponent<PhysGrabObjectCapsuleCollider>();
        }
        Child("Visuals", root.transform).AddComponent<MeshRenderer>();
        Resources.Register("Enemies/" + name, root);
        return root;
    }

    static void ValuablePrefab(string name, ValuableVolume.Type type, float min, float max, float mass, float size)
    {
        var go = Child(name, storage.transform); go.layer = LayerMask.NameToLayer("PhysGrabObject");
        go.AddComponent<Rigidbody>().mass = mass; go.AddComponent<PhotonView>(); go.AddComponent<PhotonTransformView>(); go.AddComponent<RoomVolumeCheck>();
        go.AddComponent<PhysGrabObject>(); go.AddComponent<PhysGrabObjectImpactDetector>();
        var v = go.AddComponent<ValuableObject>(); v.volumeType = type;
        v.valuePreset = ScriptableObject.CreateInstance<Value>(); v.valuePreset.valueMin = min; v.valuePreset.valueMax = max;
        v.physAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>(); v.physAttributePreset.mass = mass;
        // The visible cube is also the grab collider.
        var mesh = GameObject.CreatePrimitive(PrimitiveType.Cube); mesh.name = "Mesh"; mesh.layer = go.layer;
        mesh.transform.SetParent(go.transform, false); mesh.transform.localScale = Vector3.one * size; mesh.AddComponent<PhysGrabObjectCollider>();
        Valuables.Add(new PrefabRef<GameObject>(go));
    }
}

// The game's handle on a prefab (REPOLib hands them out too); every handle is a PrefabRef<T>.
public abstract class PrefabRef { public GameObject Prefab { get; protected set; } }
public class PrefabRef<T> : PrefabRef where T : Object { public PrefabRef(T prefab) => Prefab = prefab as GameObject; }

// ---------------------------------------------------------------- boot, run, menus
public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() => instance = this;
}

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, Tutorial, MainMenu }
    public static RunManager instance;
    public List<PlayerVoiceChat> voiceChats = new();
    public int levelsCompleted;
    internal ChangeLevelType levelType;
    void Awake() => instance = this;

    public void ChangeLevel(bool completedLevel, bool levelFailed, ChangeLevelType changeLevelType = ChangeLevelType.Normal)
    {
        levelsCompleted = levelFailed ? 0 : levelsCompleted + (completedLevel ? 1 : 0);
        StatsManager.instance.SaveGame("run");
        Load(changeLevelType);
    }
    public void ResetProgress() => levelsCompleted = 0;

    // The scene load removes every object of the previous level at once; the generator builds the new one.
    internal void Load(ChangeLevelType type)
    {
        levelType = type; MenuManager.instance.PageCloseAll(); NavMesh.Clear();
        SceneManager.LoadScene(type == ChangeLevelType.MainMenu ? "Main Menu" : type == ChangeLevelType.Tutorial ? "Level - Tutorial" : "Level - Arena");
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    // Saves are kept in memory: file name and the run progress saved. Each is also printed, so a
    // run's output shows whether one was written.
    public readonly List<string> Saves = new();
    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SaveGame(string fileName) { Saves.Add(fileName + ": levelsCompleted=" + RunManager.instance.levelsCompleted); Debug.Log("Game saved: " + Saves[Saves.Count - 1]); }
}

public class TutorialDirector : MonoBehaviour
{
    public static TutorialDirector instance;
    public int currentPage;
    void Awake() => instance = this;
    public void Reset() => currentPage = 0;
}

public enum MenuPageIndex { Main, Settings }

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MonoBehaviour currentPage;
    readonly List<MonoBehaviour> pages = new();
    Transform canvas;
    void Awake()
    {
        instance = this;
        var c = GameHost.Child("Menu Canvas", transform); c.AddComponent<RectTransform>(); c.AddComponent<Canvas>(); canvas = c.transform;
    }
    // A page is a child of the menu canvas; its Start runs on the next frame.
    public MonoBehaviour PageOpen(MenuPageIndex menuPageIndex)
    {
        var go = new GameObject("Menu Page " + menuPageIndex); go.AddComponent<RectTransform>(); go.transform.SetParent(canvas, false);
        MonoBehaviour page = menuPageIndex == MenuPageIndex.Settings ? go.AddComponent<MenuPageSettings>() : go.AddComponent<MenuPageMain>();
        pages.Add(page); return page;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void PageCloseAll() { foreach (var p in pages) if (p) Destroy(p.gameObject); pages.Clear(); currentPage = null; }
}

public class MenuPageMain : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] void Start() => MenuManager.instance.currentPage = this;
}

public class MenuPageSettings : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] void Start() => MenuManager.instance.currentPage = this;
}

// ---------------------------------------------------------------- level
public class LevelPoint : MonoBehaviour { }

// Builds the scene RunManager loaded: directors everywhere; in a level also the floor (box collider
// and NavMesh), level points and an avatar per player. Avatars follow players joining and leaving.
public class LevelGenerator : MonoBehaviourPunCallbacks
{
    public static LevelGenerator Instance;
    public bool Generated;
    void Awake() => Instance = this;

    /// <summary>
    /// One 40 m square floor with a matching NavMesh and eight level points (a 3 by 3 grid at 10 m
    /// spacing, less the centre) stands in for the game's levels, which its generator assembles
    /// from room modules.
    /// </summary>
    void Start()
    {
        new GameObject("Enemy Director").AddComponent<EnemyDirector>(); new GameObject("Valuable Director").AddComponent<ValuableDirector>();
        if (RunManager.instance.levelType == RunManager.ChangeLevelType.MainMenu) MenuManager.instance.PageOpen(MenuPageIndex.Main);
        else
        {
            var floor = new GameObject("Floor").AddComponent<BoxCollider>(); floor.center = new Vector3(0, -.5f, 0); floor.size = new Vector3(40, 1, 40);
            NavMesh.SetTriangles(new[] { new Vector3(-20, 0, -20), new Vector3(-20, 0, 20), new Vector3(20, 0, 20), new Vector3(20, 0, -20) }, new[] { 0, 1, 2, 0, 2, 3 });
            for (int x = -10; x <= 10; x += 10) for (int z = -10; z <= 10; z += 10) if (x != 0 || z != 0) new GameObject("Level Point").AddComponent<LevelPoint>().transform.position = new Vector3(x, 0, z);
            foreach (var p in PhotonNetwork.InRoom ? PhotonNetwork.PlayerList : new[] { PhotonNetwork.LocalPlayer }) PlayerSpawn(p);
        }
        Generated = true;
    }

    public override void OnPlayerEnteredRoom(Player newPlayer) { if (Generated && RunManager.instance.levelType != RunManager.ChangeLevelType.MainMenu) PlayerSpawn(newPlayer); }
    public override void OnPlayerLeftRoom(Player otherPlayer) { foreach (var a in PlayerAvatar.all.ToArray()) if (a.photonView.OwnerActorNr == otherPlayer.ActorNumber) Destroy(a.gameObject); }
    public override void OnLeftRoom() { foreach (var a in PlayerAvatar.all.ToArray()) if (!a.isLocal) Destroy(a.gameObject); }

    // An avatar (a short semibot, eyes at 1.2 m) with every part the plug-in reads; built inactive so Awake sees the wiring.
    static void PlayerSpawn(Player owner)
    {
        var go = new GameObject("Player " + owner.NickName); go.SetActive(false); go.layer = LayerMask.NameToLayer("Player");
        go.transform.position = owner.IsLocal ? Vector3.zero : Quaternion.Euler(0, 90 * owner.ActorNumber, 0) * new Vector3(14, 0, 0);
        var a = go.AddComponent<PlayerAvatar>(); a.isLocal = owner.IsLocal; a.playerName = owner.NickName;
        (a.photonView = go.AddComponent<PhotonView>()).OwnerActorNr = owner.ActorNumber;
        var capsule = go.AddComponent<CapsuleCollider>(); capsule.center = new Vector3(0, .65f, 0); capsule.height = 1.3f; capsule.radius = .35f;
        a.playerHealth = go.AddComponent<PlayerHealth>(); a.physGrabber = go.AddComponent<PhysGrabber>(); a.RoomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
        if (owner.IsLocal) go.AddComponent<PlayerController>();
        a.tumble = GameHost.Child("Tumble", go.transform).AddComponent<PlayerTumble>();
        var vision = GameHost.Child("Vision Target", go.transform, new Vector3(0, 1.1f, 0));
        (a.PlayerVisionTarget = vision.AddComponent<PlayerVisionTarget>()).VisionTransform = vision.transform;
        var head = GameHost.Child("Camera", go.transform, new Vector3(0, 1.2f, 0));
        if (owner.IsLocal) a.localCamera = head.AddComponent<Camera>();
        var torch = GameHost.Child("Flashlight", head.transform); torch.AddComponent<Light>().type = LightType.Spot; a.flashlightController = torch.AddComponent<FlashlightController>();
        var voice = GameHost.Child("Voice", head.transform); var chat = a.voiceChat = voice.AddComponent<PlayerVoiceChat>(); chat.playerAvatar = a;
        chat.audioSource = voice.AddComponent<AudioSource>(); chat.audioSource.spatialBlend = 1; chat.audioSource.playOnAwake = false;
        chat.audioSource.outputAudioMixerGroup = chat.mixerMicrophoneSound = GameHost.Mixers[3];
        (chat.photonView = voice.AddComponent<PhotonView>()).OwnerActorNr = owner.ActorNumber;
        var visuals = GameHost.Child("Visuals", go.transform); a.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        var paint = new Material(Shader.Find("Standard")) { color = new Color(.3f + .2f * (owner.ActorNumber % 3), .45f, .9f - .2f * (owner.ActorNumber % 3)) };
        foreach (var (n, x, y, w, h) in new[] { ("body", 0f, .65f, .5f, .6f), ("head", 0f, 1.15f, .3f, .3f), ("upperarm_l", -.33f, .8f, .12f, .3f), ("upperarm_r", .33f, .8f, .12f, .3f), ("thigh_l", -.13f, .2f, .15f, .4f), ("thigh_r", .13f, .2f, .15f, .4f) })
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube); Object.DestroyImmediate(part.GetComponent<Collider>());
            part.name = n; part.layer = LayerMask.NameToLayer("PlayerVisuals"); part.transform.SetParent(visuals.transform, false);
            part.transform.localPosition = new Vector3(x, y, 0); part.transform.localScale = new Vector3(w, h, w); part.GetComponent<Renderer>().sharedMaterial = paint;
        }
        go.SetActive(true);
    }
}

// ---------------------------------------------------------------- enemy director and framework
public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new();
    public int runsPlayed;
    public bool levelsCompletedCondition;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3;
    public List<EnemyParent> enemiesSpawned = new();
    List<EnemySetup> enemyListCurrent = new();
    void Awake() { instance = this; enemiesDifficulty1 = new(GameHost.Tiers[0]); enemiesDifficulty2 = new(GameHost.Tiers[1]); enemiesDifficulty3 = new(GameHost.Tiers[2]); }

    // Only a run level has enemies: pick them, then put each spawn object, despawned, at a level point away from players.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (RunManager.instance.levelType != RunManager.ChangeLevelType.Normal) return;
        AmountSetup();
        foreach (var setup in enemyListCurrent)
            foreach (var o in setup.spawnObjects)
            {
                var point = SemiFunc.LevelPointGetPlayerDistance(Vector3.zero, 8, 100, false);
                if (point && o.Prefab) enemiesSpawned.Add(Instantiate(o.Prefab, point.transform.position, Quaternion.identity).GetComponent<EnemyParent>());
            }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyListCurrent.Clear();
        foreach (var (list, amount) in new[] { (enemiesDifficulty1, 2), (enemiesDifficulty2, 2), (enemiesDifficulty3, 1) })
            for (int i = 0; i < amount; i++) PickEnemies(list);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void PickEnemies(List<EnemySetup> _enemiesList) { if (_enemiesList.Count > 0) enemyListCurrent.Add(_enemiesList[Random.Range(0, _enemiesList.Count)]); }
}

// Cycles its enemy: despawned for a while, then spawned (EnableObject on, OnSpawn) for a while.
public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public GameObject EnableObject;
    public string enemyName, enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin = 60, SpawnedTimeMax = 120, DespawnedTimeMin = 30, DespawnedTimeMax = 60, actionMultiplier = 1, overchargeMultiplier = 1;
    public bool Spawned, SetupDone;
    float spawnedTimer, despawnedTimer, pauseTimer;
    Enemy enemy;

    void Awake()
    {
        enemy = GetComponentInChildren<Enemy>(true); enemy.body = GetComponentInChildren<EnemyRigidbody>(true); enemy.body.enemy = enemy;
        EnableObject.SetActive(false); despawnedTimer = Random.Range(1f, 3f); SetupDone = true;
    }
    void Update()
    {
        if (!Spawned) { if ((despawnedTimer -= Time.deltaTime) <= 0) Spawn(); }
        else if (pauseTimer > 0) pauseTimer -= Time.deltaTime;
        else if ((spawnedTimer -= Time.deltaTime) <= 0) Despawn();
    }
    void Spawn()
    {
        Spawned = true; spawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax); EnableObject.SetActive(true);
        var health = enemy.GetComponent<EnemyHealth>(); health.healthCurrent = health.health; health.dead = false;
        enemy.CurrentState = EnemyState.Spawn; enemy.body.Follow();
        enemy.GetComponent<EnemyStateSpawn>().OnSpawn.Invoke();
    }
    public void Despawn()
    {
        Spawned = false; enemy.CurrentState = EnemyState.Despawn; EnableObject.SetActive(false);
        despawnedTimer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
    }
    public void SpawnedTimerPause(float time) => pauseTimer = Mathf.Max(pauseTimer, time);
    // With _min the timer only shortens.
    public void DespawnedTimerSet(float time, bool _min) => despawnedTimer = _min ? Mathf.Min(despawnedTimer, time) : time;
}

public enum EnemyType { Light, Medium, Heavy }
public enum EnemyState { Spawn, Roam, Roaming, Investigate, Notice, ChasePlayer, ChaseOut, Leaving, Despawn }

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform, KillLookAtTransform, CustomValuableSpawnTransform;
    public EnemyType Type;
    public EnemyState CurrentState;
    public float FreezeTimer;
    public PlayerAvatar TargetPlayerAvatar;
    public int TargetPlayerViewID;
    public EnemyHealth Health;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyGrounded Grounded;
    public EnemyJump Jump;
    public EnemyStateStunned StateStunned;
    internal EnemyRigidbody body;

    void Awake()
    {
        Health = GetComponent<EnemyHealth>(); NavMeshAgent = GetComponent<EnemyNavMeshAgent>(); Jump = GetComponent<EnemyJump>(); StateStunned = GetComponent<EnemyStateStunned>();
        Grounded = transform.parent.GetComponentInChildren<EnemyGrounded>(true);
    }
    void Update() { if (FreezeTimer > 0) FreezeTimer -= Time.deltaTime; }
    public bool IsStunned() => StateStunned && StateStunned.stunTimer > 0;
    // A chase keeps the enemy in play.
    public void SetChaseTimer() => GetComponentInParent<EnemyParent>().SpawnedTimerPause(1);
    public void EnemyTeleported(Vector3 position)
    {
        transform.position = position; GetComponent<NavMeshAgent>().ResetPath();
        if (body) body.Follow();
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent = 100, impactLightDamage = 5, impactMediumDamage = 20, impactHeavyDamage = 40, spawnValuableMax = 1;
    public bool dead, impactHurt = true, objectHurt = true, spawnValuable = true;
    public float objectHurtStunTime = 2;
    public Transform meshParent;
    public UnityEvent onHurt = new(), onDeath = new();
    int valuablesSpawned;

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead || damage <= 0) return;
        healthCurrent = Mathf.Max(0, healthCurrent - damage); onHurt.Invoke();
        if (healthCurrent > 0) return;
        dead = true;
        // A kill drops a valuable, at most spawnValuableMax times per enemy.
        if (spawnValuable && valuablesSpawned++ < spawnValuableMax)
        {
            var at = GetComponent<Enemy>().CustomValuableSpawnTransform;
            Instantiate(GameHost.Valuables[Random.Range(0, GameHost.Valuables.Count)].Prefab, at ? at.position : transform.position, Quaternion.identity);
        }
        onDeath.Invoke();
    }
}

public class EnemyStateSpawn : MonoBehaviour { public UnityEvent OnSpawn = new(); }
public class EnemyStateDespawn : MonoBehaviour { public bool StuckDespawn = true, ChaseDespawn = true; }
public class EnemyStateStunned : MonoBehaviour
{
    internal float stunTimer;
    public void Set(float time) => stunTimer = Mathf.Max(stunTimer, time);
    void Update() { if (stunTimer > 0) stunTimer -= Time.deltaTime; }
}
public class EnemyVision : MonoBehaviour { public Transform VisionTransform; public bool PhysObjectVision = true; public float VisionDistance = 10, VisionDistanceClose = 3; }
public class EnemyOnScreen : MonoBehaviour { public Transform[] points = new Transform[0]; }
public class EnemyPlayerDistance : MonoBehaviour { }
public class EnemyPlayerRoom : MonoBehaviour { }

// Drives the NavMeshAgent: timed speed overrides and timed stops.
public class EnemyNavMeshAgent : MonoBehaviour
{
    public NavMeshAgent Agent;
    public bool updateRotation;
    float baseSpeed, baseAcceleration, overrideUntil, stopUntil;
    void Awake() { Agent = GetComponent<NavMeshAgent>(); baseSpeed = Agent.speed; baseAcceleration = Agent.acceleration; }
    void Update()
    {
        Agent.updateRotation = updateRotation; Agent.isStopped = Time.time < stopUntil;
        if (overrideUntil > 0 && Time.time >= overrideUntil) { overrideUntil = 0; Agent.speed = baseSpeed; Agent.acceleration = baseAcceleration; }
    }
    public void OverrideAgent(float speed, float acceleration, float time) { Agent.speed = speed; Agent.acceleration = acceleration; overrideUntil = Time.time + time; }
    public void Stop(float time) { stopUntil = Time.time + time; Agent.isStopped = time > 0; }
    public void SetDestination(Vector3 position) { if (Agent.enabled) Agent.SetDestination(position); }
    public void ResetPath() => Agent.ResetPath();
}

// A stuck jump leaves the mesh on a ballistic arc; the agent takes over again where it lands.
public class EnemyJump : MonoBehaviour
{
    public bool surfaceJump, stuckJump, gapJump, warpAgentOnLand, jumping, jumpingDelay;
    public float surfaceJumpForceUp = 4, surfaceJumpForceSide = 2, stuckJumpForceUp = 4, stuckJumpForceSide = 2;
    float overrideUntil, overrideUp, overrideSide;
    Vector3 velocity;
    public void StuckJumpOverride(float time, float up, float side) { overrideUntil = Time.time + time; overrideUp = up; overrideSide = side; }
    public void StuckTrigger(Vector3 direction)
    {
        if (!stuckJump || jumping) return;
        bool o = Time.time < overrideUntil;
        velocity = direction.normalized * (o ? overrideSide : stuckJumpForceSide) + Vector3.up * (o ? overrideUp : stuckJumpForceUp);
        jumping = true; GetComponent<NavMeshAgent>().enabled = false;
    }
    void Update()
    {
        if (!jumping) return;
        velocity += Vector3.down * 9.81f * Time.deltaTime; transform.position += velocity * Time.deltaTime;
        if (velocity.y > 0 || !NavMesh.SamplePosition(transform.position, out var hit, transform.position.y < -10 ? 100 : .3f, NavMesh.AllAreas)) return;
        Land(); if (warpAgentOnLand) GetComponent<NavMeshAgent>().Warp(hit.position); else transform.position = hit.position;
    }
    void Land() { jumping = false; GetComponent<NavMeshAgent>().enabled = true; }
    void OnDisable() { if (jumping) Land(); }
}

// Grounded while Default-layer ground lies just under the ground box.
public class EnemyGrounded : MonoBehaviour
{
    public BoxCollider boxCollider;
    public bool grounded;
    void Update()
    {
        var c = transform.TransformPoint(boxCollider.center);
        grounded = Physics.Raycast(c + Vector3.up * .1f, Vector3.down, .15f + boxCollider.size.y * .5f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
    }
}

// The physical body: tracks the controller's follow target unless a player holds it; impacts hurt the enemy.
public class EnemyRigidbody : MonoBehaviour
{
    public Transform followTarget;
    public PhysGrabObject physGrabObject;
    public Collider playerCollision;
    public bool gravity = true, grabStun, hasShakeRelease, grabbed;
    public float grabTimeNeeded = 1, grabTimeMax = 3, positionSpeedIdle = 3, positionSpeedChase = 6, rotationSpeedIdle = 5, rotationSpeedChase = 8;
    internal Enemy enemy;
    void Update() { grabbed = physGrabObject && physGrabObject.grabbed; if (!grabbed) Follow(); }
    internal void Follow() { if (followTarget) { transform.position = followTarget.position; transform.rotation = followTarget.rotation; } }
    public void LightImpact() => Impact(0);
    public void MediumImpact() => Impact(1);
    public void HeavyImpact() => Impact(2);
    void Impact(int level)
    {
        var h = enemy ? enemy.GetComponent<EnemyHealth>() : null;
        if (h && h.impactHurt) h.Hurt(level == 0 ? h.impactLightDamage : level == 1 ? h.impactMediumDamage : h.impactHeavyDamage, transform.forward);
    }
}

// ---------------------------------------------------------------- grab objects and valuables
public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public bool isValuable, isEnemy, isPlayer, grabbed, dead;
    public float massOriginal;
    public Vector3 rbVelocity;
    public List<Transform> colliders = new();
    public List<PhysGrabber> playerGrabbing = new();
    public RoomVolumeCheck roomVolumeCheck;

    void Start()
    {
        rb = GetComponent<Rigidbody>(); massOriginal = rb ? rb.mass : 0; roomVolumeCheck = GetComponent<RoomVolumeCheck>();
        isValuable = GetComponent<ValuableObject>(); isEnemy = GetComponent<EnemyRigidbody>(); isPlayer = GetComponentInParent<PlayerAvatar>();
        colliders = GetComponentsInChildren<PhysGrabObjectCollider>(true).Select(c => c.transform).ToList();
        // Grab colliders share the object's layer, so grab-layer queries find them.
        foreach (var c in colliders) c.gameObject.layer = gameObject.layer;
    }
    void Update()
    {
        playerGrabbing.RemoveAll(g => !g || g.grabbedPhysGrabObject != this); grabbed = playerGrabbing.Count > 0;
        rbVelocity = rb ? rb.velocity : Vector3.zero;
    }
}
public class PhysGrabObjectCollider : MonoBehaviour { }
public class PhysGrabObjectCapsuleCollider : MonoBehaviour { }

// A moving body that reaches a Default-layer surface within this frame stops there with an impact graded by speed.
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public UnityEvent onImpactLight = new(), onImpactMedium = new(), onImpactHeavy = new();
    public bool particleDisable, slidingDisable, particleBreakSmokeDisable;
    Rigidbody rb;
    void Start() => rb = GetComponent<Rigidbody>();
    void Update()
    {
        if (!rb) return;
        var v = rb.velocity; float speed = v.magnitude;
        if (speed < 1 || !Physics.Raycast(rb.worldCenterOfMass, v, speed * Time.deltaTime + .1f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore)) return;
        rb.velocity = Vector3.zero;
        (speed >= 8 ? onImpactHeavy : speed >= 4 ? onImpactMedium : onImpactLight).Invoke();
    }
}
public class NotValuableObject : MonoBehaviour { public ScriptableObject audioPreset; }
public class RoomVolumeCheck : MonoBehaviour { public bool inTruck; }

/// <summary>
/// Here this is only a holder for the size enum. In the game, ValuableVolume is a component marking
/// a spot where a valuable of that size may spawn, and the valuable director fills those spots
/// rather than level points.
/// </summary>
public static class ValuableVolume { public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall } }
public class Value : ScriptableObject { public float valueMin, valueMax; }
public class PhysAttribute : ScriptableObject { public float mass = 1; }

public class ValuableObject : MonoBehaviour
{
    public ValuableVolume.Type volumeType;
    public Value valuePreset;
    public PhysAttribute physAttributePreset;
    public int dollarValueOverride;
    public bool dollarValueSet, debugVolume;
    public float dollarValueCurrent;

    // The value is rolled in the preset's range (unless overridden), the mass comes from the preset,
    // and the level's director lists it.
    void Start()
    {
        dollarValueCurrent = dollarValueOverride != 0 ? dollarValueOverride : valuePreset ? Mathf.RoundToInt(Random.Range(valuePreset.valueMin, valuePreset.valueMax)) : 0;
        dollarValueSet = true;
        if (physAttributePreset && TryGetComponent(out Rigidbody rb)) rb.mass = physAttributePreset.mass;
        if (ValuableDirector.instance) ValuableDirector.instance.valuableList.Add(this);
    }
    void OnDestroy() { if (ValuableDirector.instance) ValuableDirector.instance.valuableList.Remove(this); }
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new();
    void Awake() => instance = this;
    // A level gets a valuable from the pool at every other level point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (RunManager.instance.levelType == RunManager.ChangeLevelType.MainMenu) return;
        var points = FindObjectsOfType<LevelPoint>();
        for (int i = 0; i < points.Length; i += 2)
            Instantiate(GameHost.Valuables[Random.Range(0, GameHost.Valuables.Count)].Prefab, points[i].transform.position + Vector3.up * .25f, Quaternion.identity);
    }
}

// ---------------------------------------------------------------- player
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    internal static readonly List<PlayerAvatar> all = new();
    public bool isLocal, isDisabled, isCrouching, isCrawling, isSprinting, isGrounded = true, isTumbling;
    public string playerName;
    public Vector3 rbVelocity, rbVelocityRaw;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PhysGrabber physGrabber;
    public FlashlightController flashlightController;
    public PlayerVisionTarget PlayerVisionTarget;
    public Camera localCamera;
    public PlayerVoiceChat voiceChat;
    public RoomVolumeCheck RoomVolumeCheck;
    public PlayerAvatarVisuals playerAvatarVisuals;
    Vector3 last;

    void Awake() { all.Add(this); if (isLocal) instance = this; last = transform.position; }
    void OnDestroy() => all.Remove(this);
    // The velocity is how far the avatar moved this frame.
    void Update() { if (Time.deltaTime > 0) rbVelocity = rbVelocityRaw = (transform.position - last) / Time.deltaTime; last = transform.position; }
    public void Spawn(Vector3 position, Quaternion rotation) { transform.position = last = position; transform.rotation = rotation; rbVelocity = rbVelocityRaw = Vector3.zero; }
    public void FlashlightFlicker(float multiplier) { if (flashlightController) flashlightController.flickerUntil = Time.time + multiplier; }
}
public class PlayerAvatarVisuals : MonoBehaviour { }
public class PlayerVisionTarget : MonoBehaviour { public Transform VisionTransform; }

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    float invincibleUntil;
    public void InvincibleSet(float time) => invincibleUntil = Time.time + time;
    // Damage is taken unless invincible; at 0 the player is disabled.
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtOther)
    {
        var avatar = GetComponent<PlayerAvatar>();
        if (Time.time < invincibleUntil || avatar.isDisabled || damage <= 0) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0) avatar.isDisabled = true;
    }
}

// Knock-back: while tumbling the avatar slides along the ground by the tumble force, which fades.
public class PlayerTumble : MonoBehaviour
{
    Vector3 push;
    float until;
    PlayerAvatar avatar => GetComponentInParent<PlayerAvatar>();
    public void TumbleRequest(bool isTumbling, bool playerInput) { avatar.isTumbling = isTumbling; until = isTumbling ? Time.time + 1 : 0; }
    public void TumbleOverrideTime(float time) => until = Time.time + time;
    public void TumbleForce(Vector3 force) => push += new Vector3(force.x, 0, force.z);
    void Update()
    {
        var a = avatar;
        if (!a.isTumbling) return;
        if (Time.time >= until) { a.isTumbling = false; push = Vector3.zero; return; }
        a.transform.position += push * Time.deltaTime; push *= Mathf.Max(0, 1 - 4 * Time.deltaTime);
    }
}

// Holding: a grabber holds grabbedPhysGrabObject, which lists it in playerGrabbing.
public class PhysGrabber : MonoBehaviour
{
    public PhysGrabObject grabbedPhysGrabObject;
    void Update() { var g = grabbedPhysGrabObject; if (g && !g.playerGrabbing.Contains(this)) g.playerGrabbing.Add(this); }
    public void OverrideGrabRelease(int photonViewId, float disableTimer)
    {
        var g = grabbedPhysGrabObject; grabbedPhysGrabObject = null;
        if (g) { g.playerGrabbing.Remove(this); g.grabbed = g.playerGrabbing.Count > 0; }
    }
}

// The flashlight's lamp is lit while LightActive, and blinks while a flicker runs.
public class FlashlightController : MonoBehaviour
{
    public bool LightActive;
    internal float flickerUntil;
    void Update() { GetComponent<Light>().enabled = LightActive && (Time.time >= flickerUntil || Random.value < .5f); }
}

public class PlayerVoiceChat : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public AudioSource audioSource;
    public PhotonView photonView;
    public AudioMixerGroup mixerMicrophoneSound;
    public bool isTalking, toggleMute, inLobbyMixer;
    void Awake() => RunManager.instance.voiceChats.Add(this);
    void OnDestroy() => RunManager.instance.voiceChats.Remove(this);
    // Talking while the voice source plays.
    void Update() => isTalking = audioSource && audioSource.isPlaying;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    // The speed multiplier in force and the seconds it still holds.
    public float overrideSpeedMultiplier = 1, overrideSpeedTimer;
    void Awake() => instance = this;
    public void OverrideSpeed(float speedMulti, float time) { overrideSpeedMultiplier = speedMulti; overrideSpeedTimer = time; }
    void Update() { if (overrideSpeedTimer > 0 && (overrideSpeedTimer -= Time.deltaTime) <= 0) overrideSpeedMultiplier = 1; }
}

// ---------------------------------------------------------------- effects (kept where they can be read; nothing is drawn or heard)
public class Materials : MonoBehaviour
{
    public enum SoundType { Light, Medium, Heavy }
    public enum HostType { Enemy }
    public class MaterialTrigger { }
    public static Materials Instance;
    public Vector3 lastImpulsePosition;
    public SoundType lastImpulseType;
    public HostType lastImpulseHost;
    public int impulses;
    void Awake() => Instance = this;
    public void Impulse(Vector3 position, Vector3 direction, SoundType soundType, bool footstep, bool footstepParticles, MaterialTrigger materialTrigger, HostType hostType)
    { lastImpulsePosition = position; lastImpulseType = soundType; lastImpulseHost = hostType; impulses++; }
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    // The overrides in force; each lapses at its time.
    public Color vignetteColor;
    public float vignetteIntensity, vignetteSmoothness, vignetteUntil, saturation, saturationUntil;
    void Awake() => Instance = this;
    public void VignetteOverride(Color color, float intensity, float smoothness, float speedIn, float speedOut, float time, GameObject obj)
    { vignetteColor = color; vignetteIntensity = intensity; vignetteSmoothness = smoothness; vignetteUntil = Time.time + time; }
    public void SaturationOverride(float amount, float speedIn, float speedOut, float time, GameObject obj) { saturation = amount; saturationUntil = Time.time + time; }
    void Update() { if (Time.time >= vignetteUntil) vignetteIntensity = 0; if (Time.time >= saturationUntil) saturation = 0; }
}

// ---------------------------------------------------------------- SemiFunc
public static class SemiFunc
{
    public static List<PlayerAvatar> PlayerGetList() => PlayerAvatar.all;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender != null && info.Sender.IsMasterClient;
    public static bool RunIsTutorial() => RunManager.instance && RunManager.instance.levelType == RunManager.ChangeLevelType.Tutorial;
    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject", "StaticGrabObject");
    public static LayerMask LayerMaskGetPhysGrabObject() => LayerMask.GetMask("PhysGrabObject", "StaticGrabObject");

    // An enemy may spawn where it stands on the NavMesh (snapped to it); otherwise it despawns and
    // retries shortly from a level point.
    public static bool EnemySpawn(Enemy enemy)
    {
        if (NavMesh.SamplePosition(enemy.transform.position, out var hit, 1, NavMesh.AllAreas)) { enemy.EnemyTeleported(hit.position); return true; }
        var parent = enemy.GetComponentInParent<EnemyParent>(); parent.Despawn(); parent.DespawnedTimerSet(2, false);
        var points = Object.FindObjectsOfType<LevelPoint>();
        if (points.Length > 0) enemy.EnemyTeleported(points[Random.Range(0, points.Length)].transform.position);
        return false;
    }

    // Spawned enemies within range go to investigate the point.
    public static void EnemyInvestigate(Vector3 position, float range, bool pathfindOnly)
    {
        foreach (var p in EnemyDirector.instance.enemiesSpawned)
        {
            var e = p && p.Spawned ? p.GetComponentInChildren<Enemy>() : null;
            if (!e || Vector3.Distance(e.transform.position, position) > range) continue;
            e.CurrentState = EnemyState.Investigate; e.NavMeshAgent.SetDestination(position);
        }
    }

    // A random level point whose distance to the nearest player lies in [minDistance, maxDistance].
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly)
    {
        if (PlayerAvatar.all.Count == 0) return null;
        var fit = Object.FindObjectsOfType<LevelPoint>().Where(p =>
        {
            float d = PlayerAvatar.all.Min(a => Vector3.Distance(a.transform.position, p.transform.position));
            return d >= minDistance && d <= maxDistance;
        }).ToArray();
        return fit.Length > 0 ? fit[Random.Range(0, fit.Length)] : null;
    }
}
