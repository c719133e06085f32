/*
 * Builds enemy prefabs by cloning an existing physics enemy template, stripping it down to
 * framework components, sizing its body and colliders to each roster entry's bounds, attaching the
 * creature brain and audio, and registering each one through REPOLib. Register builds everything
 * only on its first call, while Definitions is empty, and then on every call adds any missing
 * setups to the director's difficulty list for their tier. Definitions maps each generated setup
 * to its definition for IsOurs and TryDefinition, and Prefabs maps each index to its built root.
 * Built roots live under an inactive storage object that persists across loads.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Reflection;using Photon.Pun;using UnityEngine;using UnityEngine.AI;using UnityEngine.Animations;
namespace AfterHours;

internal static class Factory
{
    internal static readonly Dictionary<EnemySetup, CreatureDef> Definitions=new();
    internal static readonly Dictionary<int, GameObject> Prefabs=new();
    private static GameObject storage;
    /// <summary>
    /// Component types kept on the cloned template. Build destroys every other MonoBehaviour, and
    /// the kept ones have their UnityEvent fields replaced with empty events.
    /// </summary>
    private static readonly HashSet<Type> Framework=new(){typeof(EnemyParent),typeof(Enemy),typeof(EnemyHealth),typeof(EnemyStateSpawn),typeof(EnemyStateDespawn),typeof(EnemyStateStunned),typeof(EnemyPlayerDistance),typeof(EnemyOnScreen),typeof(EnemyPlayerRoom),typeof(EnemyNavMeshAgent),typeof(EnemyVision),typeof(EnemyRigidbody),typeof(PhysGrabObject),typeof(NotValuableObject),typeof(RoomVolumeCheck),typeof(PhysGrabObjectImpactDetector),typeof(EnemyGrounded),typeof(EnemyJump),typeof(PhysGrabObjectCapsuleCollider),typeof(PhysGrabObjectCollider),typeof(PhotonView),typeof(PhotonTransformView)};

    internal static bool IsOurs(EnemySetup setup)=>setup && Definitions.ContainsKey(setup);
    internal static bool TryDefinition(EnemySetup setup,out CreatureDef d){d=null;return setup && Definitions.TryGetValue(setup,out d);}
    /// <summary>
    /// Tiers 1 and 2 map to their own lists; any other tier, including 3, goes to
    /// enemiesDifficulty3.
    /// </summary>
    internal static List<EnemySetup> List(EnemyDirector director,int tier)=>tier==2?director.enemiesDifficulty2:tier==1?director.enemiesDifficulty1:director.enemiesDifficulty3;

    internal static void Register(EnemyDirector director)
    {
        // An empty Definitions marks the first call, so the prefabs are built once and later calls
        // only re-add setups to the lists.
        if(Definitions.Count==0)
        {
            var template=Resources.Load<GameObject>("Enemies/Enemy - Animal");
            // When the Resources lookup fails, searches all three difficulty lists for the
            // template setup by name and takes the prefab of its first spawn object.
            if(!template)template=((PrefabRef<GameObject>)director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3).FirstOrDefault(x=>x.name=="Enemy - Animal")?.spawnObjects.FirstOrDefault())?.Prefab;
            if(!template)throw new InvalidOperationException("The v0.4.4 Animal physics scaffold could not be found.");
            // The inactive parent keeps the instantiated roots from running, and DontDestroyOnLoad
            // keeps them across scene loads.
            storage=new("After Hours Prefab Storage");storage.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(storage);
            foreach(var d in Assets.Roster)Build(template,d);
            Plugin.Log.LogInfo("Registered 42 After Hours enemies with REPOLib.");
        }
        // The Contains check prevents duplicate entries when Register runs again with the same
        // director.
        foreach(var e in Definitions){var list=List(director,e.Value.tier);if(!list.Contains(e.Key))list.Add(e.Key);}
    }

    private static void Build(GameObject template,CreatureDef d)
    {
        // Instantiated under the inactive storage, so the clone stays inactive while it is
        // stripped and reconfigured.
        var r=UnityEngine.Object.Instantiate(template,storage.transform,false);r.name="AH - "+d.name;r.transform.localPosition=Vector3.zero;r.transform.localRotation=Quaternion.identity;
        // Assigning fresh UnityEvent instances drops any listeners serialized on the template's
        // kept components.
        foreach(var c in r.GetComponentsInChildren<MonoBehaviour>(true)) if(c){if(!Framework.Contains(c.GetType()))UnityEngine.Object.DestroyImmediate(c);else foreach(var f in c.GetType().GetFields(BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public)) if(f.FieldType==typeof(UnityEngine.Events.UnityEvent))f.SetValue(c,new UnityEngine.Events.UnityEvent());}
        foreach(var a in r.GetComponentsInChildren<Animator>(true))UnityEngine.Object.DestroyImmediate(a);
        foreach(var f in r.GetComponentsInChildren<AudioLowPassFilter>(true))UnityEngine.Object.DestroyImmediate(f);
        foreach(var a in r.GetComponentsInChildren<AudioSource>(true))UnityEngine.Object.DestroyImmediate(a);
        // Particle systems are removed together with their whole GameObject; the other visual and
        // audio components are removed one by one.
        foreach(var ps in r.GetComponentsInChildren<ParticleSystem>(true))if(ps)UnityEngine.Object.DestroyImmediate(ps.gameObject);
        foreach(var rend in r.GetComponentsInChildren<Renderer>(true))if(rend)UnityEngine.Object.DestroyImmediate(rend);
        foreach(var mf in r.GetComponentsInChildren<MeshFilter>(true))UnityEngine.Object.DestroyImmediate(mf);
        foreach(var c in r.GetComponentsInChildren<ParentConstraint>(true))UnityEngine.Object.DestroyImmediate(c);
        // The template's Mesh child under the rigidbody is removed, because the roster model is
        // attached in its place below.
        var p=r.GetComponent<EnemyParent>();var e=r.GetComponentInChildren<Enemy>(true);var body=r.GetComponentInChildren<EnemyRigidbody>(true);var oldMesh=body.transform.Find("Mesh");if(oldMesh)UnityEngine.Object.DestroyImmediate(oldMesh.gameObject);
        // ToArray snapshots the children before deleting; only the EnableObject child of the root
        // survives.
        foreach(var t in r.transform.Cast<Transform>().ToArray())if(t.gameObject!=p.EnableObject)UnityEngine.Object.DestroyImmediate(t.gameObject);
        // The Difficulty enum is zero-based, so tier 1 becomes value 0; only tier 3 gets a 1.5
        // overcharge multiplier.
        p.enemyName=d.name;p.enemyNameLocalized=null;p.difficulty=(EnemyParent.Difficulty)(d.tier-1);p.SpawnedTimeMin=EncounterRules.SpawnMin(d.index,d.tier);p.SpawnedTimeMax=EncounterRules.SpawnMax(d.index,d.tier);p.DespawnedTimeMin=EncounterRules.DespawnMin(d.index);p.DespawnedTimeMax=EncounterRules.DespawnMax(d.index);p.actionMultiplier=EncounterRules.Action(d.index,d.tier);p.overchargeMultiplier=d.tier==3?1.5f:1f;
        // Height is clamped to 0.65–2.5, and radius is 28% of the larger horizontal extent clamped
        // to 0.25–0.58; for example, bounds of 1.0×3.0×1.2 give h 2.5, radius 0.336 and center
        // 1.25.
        var b=Assets.Bounds(d);float h=Mathf.Clamp(b.size.y,.65f,2.5f),radius=Mathf.Clamp(Mathf.Max(b.size.x,b.size.z)*.28f,.25f,.58f),center=h*.5f;
        // The body sits at half height, so the ground box, collider and model offsets below
        // subtract center to reach the floor.
        body.followTarget.localPosition=new(0,center,0);body.transform.localPosition=body.followTarget.localPosition;body.gravity=true;body.grabStun=true;body.grabTimeNeeded=d.tier==3?1.2f:d.tier==2?.9f:.7f;body.grabTimeMax=d.tier==3?2.5f:3.2f;body.hasShakeRelease=true;body.positionSpeedIdle=3;body.positionSpeedChase=7.5f;body.rotationSpeedIdle=5;body.rotationSpeedChase=9;body.GetComponent<Rigidbody>().mass=d.tier==3?12:d.tier==2?5:2;
        // The ground-check box sits 0.08 above the bottom of the body and is 1.6 radii wide on
        // each side.
        var ground=body.GetComponent<EnemyGrounded>();ground.boxCollider.center=new(0,-center+.08f,0);ground.boxCollider.size=new(radius*1.6f,.22f,radius*1.6f);body.playerCollision=null;
        var colliders=body.GetComponentsInChildren<CapsuleCollider>(true);
        // Only the first capsule is kept and reshaped to the creature's size; the GameObjects of
        // any further capsules are destroyed. Its center works out to zero because center is h/2.
        for(int k=0;k<colliders.Length;k++){var col=colliders[k];if(k>0){UnityEngine.Object.DestroyImmediate(col.gameObject);continue;}col.transform.localPosition=Vector3.zero;col.transform.localRotation=Quaternion.identity;col.transform.localScale=Vector3.one;col.direction=1;col.radius=radius;col.height=h;col.center=new(0,h*.5f-center,0);col.enabled=true;col.isTrigger=false;}
        var model=Assets.BuildModel(d,body.transform);model.transform.localPosition=new(0,-center,0);
        // The Find result is used without a null check, so the template must have a Center child
        // under the body; it becomes the shared point for centering, kill look-at, valuable
        // spawning, vision and on-screen checks.
        var center2=body.transform.Find("Center");center2.localPosition=new(0,.1f,0);e.CenterTransform=e.KillLookAtTransform=e.CustomValuableSpawnTransform=center2;e.Type=d.tier==3?EnemyType.Heavy:d.tier==2?EnemyType.Medium:EnemyType.Light;
        var vision=e.GetComponent<EnemyVision>();vision.VisionTransform=center2;vision.PhysObjectVision=false;vision.VisionDistance=12;vision.VisionDistanceClose=2.5f;
        e.GetComponent<EnemyOnScreen>().points=new[]{center2};
        var hp=e.GetComponent<EnemyHealth>();hp.health=d.health;hp.meshParent=model.transform;hp.impactHurt=true;hp.impactLightDamage=d.tier==3?2:5;hp.impactMediumDamage=d.tier==3?15:20;hp.impactHeavyDamage=d.tier==3?30:40;hp.objectHurt=true;hp.objectHurtStunTime=d.tier==3?1.2f:d.tier==2?1.6f:2;hp.spawnValuable=true;hp.spawnValuableMax=2;
        var nav=e.GetComponent<NavMeshAgent>();nav.speed=d.speed;nav.acceleration=12;nav.angularSpeed=240;nav.radius=radius;nav.height=h;nav.stoppingDistance=.25f;e.GetComponent<EnemyNavMeshAgent>().updateRotation=true;
        // Jump settings change only for indices that TraversalRules marks as climbing; all others
        // keep the template's values.
        var jump=e.GetComponent<EnemyJump>();if(TraversalRules.Climbs(d.index)){jump.surfaceJump=true;jump.stuckJump=true;jump.gapJump=true;jump.warpAgentOnLand=true;jump.surfaceJumpForceUp=5.5f;jump.surfaceJumpForceSide=3.2f;jump.stuckJumpForceUp=5.5f;jump.stuckJumpForceSide=3.8f;}
        e.GetComponent<EnemyStateDespawn>().StuckDespawn=false;e.GetComponent<EnemyStateDespawn>().ChaseDespawn=false;body.GetComponent<NotValuableObject>().audioPreset=null;var impact=body.GetComponent<PhysGrabObjectImpactDetector>();impact.particleDisable=true;impact.slidingDisable=true;
        // The Sound Effects mixer group is looked up on every Build and stored on Assets; the new
        // fully 3D source fades linearly between 2 and 24 units.
        Assets.Mixer=Resources.FindObjectsOfTypeAll<UnityEngine.Audio.AudioMixerGroup>().FirstOrDefault(g=>g.name=="Sound Effects");var source=body.gameObject.AddComponent<AudioSource>();source.outputAudioMixerGroup=Assets.Mixer;source.spatialBlend=1;source.playOnAwake=false;source.minDistance=2;source.maxDistance=24;source.rolloffMode=AudioRolloffMode.Linear;source.dopplerLevel=0;
        // Indices 38 to 40 also receive a MimicPersona.
        var brain=e.gameObject.AddComponent<CreatureBrain>();brain.index=d.index;if(d.index is>=38 and<=40)e.gameObject.AddComponent<MimicPersona>();
        // Destroyed entries are stripped from the observed list, and the brain is added so this
        // view serializes its state.
        var view=e.GetComponent<PhotonView>();view.ObservedComponents.RemoveAll(x=>!x);view.ObservedComponents.Add(brain);
        foreach(var v in r.GetComponentsInChildren<PhotonView>(true))v.ObservedComponents.RemoveAll(x=>!x);
        var setup=ScriptableObject.CreateInstance<EnemySetup>();setup.name="Enemy - AH - "+d.name;setup.spawnObjects=new();setup.runsPlayed=0;setup.levelsCompletedCondition=false;
        var content=ScriptableObject.CreateInstance<REPOLib.Objects.Sdk.EnemyContent>();content.name="AfterHours_"+d.id;
        // Reflection sets the private _setup field so the content carries the generated setup;
        // SpawnObjects holds the built root.
        typeof(REPOLib.Objects.Sdk.EnemyContent).GetField("_setup",BindingFlags.NonPublic|BindingFlags.Instance).SetValue(content,setup);content.SpawnObjects.Add(r);
        // The setup is checked against RegisteredEnemies, and failure throws before the entry
        // reaches Definitions or Prefabs.
        REPOLib.Modules.Enemies.RegisterEnemy(content);if(!REPOLib.Modules.Enemies.RegisteredEnemies.Contains(setup))throw new InvalidOperationException("REPOLib registration rejected "+d.id);
        // Dictionary.Add throws if the same index is built twice.
        Definitions.Add(setup,d);Prefabs.Add(d.index,r);
    }
}
