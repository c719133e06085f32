// Stand-in for REPOLib (a modding library): enemy and valuable registration into the game's pools,
// and host-side spawning of enemies and valuables into the current level.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        [SerializeField] private EnemySetup _setup;
        [SerializeField] private List<GameObject> _spawnObjects = new();
        public EnemySetup Setup => _setup;
        public List<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    using REPOLib.Objects.Sdk;

    public static class Enemies
    {
        static readonly List<EnemySetup> registered = new();
        public static IReadOnlyList<EnemySetup> RegisteredEnemies => registered;

        public static void RegisterEnemy(EnemyContent enemyContent)
        {
            var setup = enemyContent ? enemyContent.Setup : null;
            if (!setup) { Debug.LogError("REPOLib: failed to register enemy: the EnemyContent has no EnemySetup."); return; }
            if (registered.Contains(setup)) { Debug.LogError("REPOLib: enemy " + setup.name + " is already registered."); return; }
            var objects = enemyContent.SpawnObjects.Where(o => o).ToList();
            if (objects.Count == 0) { Debug.LogError("REPOLib: failed to register enemy " + setup.name + ": no spawn objects."); return; }
            foreach (var o in objects) setup.spawnObjects.Add(new PrefabRef<GameObject>(o));
            registered.Add(setup);
        }

        // Host only: each spawn object goes into the level at the position; its EnemyParent starts
        // despawned (or spawns on its next update) and is listed in the director.
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
        {
            if (!enemySetup) { Debug.LogError("REPOLib: failed to spawn enemy: no EnemySetup."); return null; }
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { Debug.LogError("REPOLib: failed to spawn enemy: only the host can spawn."); return null; }
            if (!EnemyDirector.instance) { Debug.LogError("REPOLib: failed to spawn enemy: no EnemyDirector."); return null; }
            var parents = new List<EnemyParent>();
            foreach (var o in enemySetup.spawnObjects)
            {
                if (o == null || !o.Prefab) continue;
                var go = Object.Instantiate(o.Prefab, position, rotation);
                if (!go.activeSelf) go.SetActive(true);
                var parent = go.GetComponent<EnemyParent>();
                if (!parent) continue;
                if (!spawnDespawned) parent.DespawnedTimerSet(0, false);
                EnemyDirector.instance.enemiesSpawned.Add(parent);
                parents.Add(parent);
            }
            return parents;
        }
    }

    public static class Valuables
    {
        static readonly List<PrefabRef> registered = new();
        // The game's level pool, which registered valuables join.
        public static IReadOnlyList<PrefabRef> AllValuables => GameHost.Valuables;
        public static IReadOnlyList<PrefabRef> RegisteredValuables => registered;

        // Null when rejected: no valuable, or one of that name is already registered.
        public static PrefabRef RegisterValuable(ValuableObject valuableObject)
        {
            if (!valuableObject) { Debug.LogError("REPOLib: failed to register valuable: it is null."); return null; }
            var prefab = valuableObject.gameObject;
            if (registered.Any(r => r.Prefab && r.Prefab.name == prefab.name)) { Debug.LogError("REPOLib: valuable " + prefab.name + " is already registered."); return null; }
            var reference = new PrefabRef<GameObject>(prefab);
            registered.Add(reference);
            GameHost.Valuables.Add(reference);
            return reference;
        }

        // Host only: an active copy of the valuable at the position.
        public static GameObject SpawnValuable(PrefabRef prefabRef, Vector3 position, Quaternion rotation)
        {
            if (prefabRef == null || !prefabRef.Prefab) { Debug.LogError("REPOLib: failed to spawn valuable: no prefab."); return null; }
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { Debug.LogError("REPOLib: failed to spawn valuable: only the host can spawn."); return null; }
            var go = Object.Instantiate(prefabRef.Prefab, position, rotation);
            if (!go.activeSelf) go.SetActive(true);
            return go;
        }
    }
}
