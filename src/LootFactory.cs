/*
 * Clones a native valuable prefab once per loot definition. Each clone is stripped down to the
 * components the game's valuable, physics-grab and Photon code need, given its own model, box
 * collider, audio source and LootBehavior, and registered with REPOLib. The Harmony prefix on
 * ValuableDirector.Start drives registration, and a non-empty Prefabs turns later calls into
 * no-ops. At runtime, the master client or singleplayer counts down while a loot item is held,
 * plays a warning cue, then fires one of two random outcomes of the definition's effect, sending
 * cues to every client over RPC in multiplayer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
namespace AfterHours;
internal static class LootFactory
{
    /// <summary>
    /// Keyed by LootDef.index and filled only by Register; once it holds any entry, registration
    /// never runs again.
    /// </summary>
    internal static readonly Dictionary<int, GameObject> Prefabs = new();
    /// <summary>
    /// Must be set before Register runs. LootBehavior.Awake indexes this array with the item's
    /// index, so each definition's index has to equal its array position.
    /// </summary>
    internal static LootDef[] Definitions;
    /// <summary>
    /// Inactive parent of every template, so the clones' scripts stay dormant, and
    /// DontDestroyOnLoad keeps the templates across level loads.
    /// </summary>
    static GameObject storage;
    internal static void Register()
    {
        // Returning early here lets the prefix call this on every director start without
        // registering twice.
        if (Prefabs.Count > 0 || Definitions == null) return;
        // Only prefabs carrying all four components the clone keeps can serve as templates. An
        // empty result just logs a warning, and the next ValuableDirector.Start tries again.
        var candidates = Valuables.AllValuables.Select(p=> p.Prefab).Where(p=> p && p.GetComponent<ValuableObject>() && p.GetComponent<Rigidbody>() && p.GetComponent<PhotonView>() && p.GetComponent<PhysGrabObjectImpactDetector>()).ToArray();
        if (candidates.Length == 0) { Plugin.Log.LogWarning("Loot registration waiting for native valuable presets."); return; }
        // Picks the candidate with the fewest behaviours, counting inactive children, so the least
        // source-specific logic has to be stripped.
        var source = candidates.OrderBy(p=> p.GetComponentsInChildren<MonoBehaviour>(true).Length).First();
        storage = new GameObject("After Hours Loot Prefabs"); storage.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(storage);
        foreach (var def in Definitions)
        {
            var item = UnityEngine.Object.Instantiate(source, storage.transform, false); item.name="AH Loot - "+def.name; item.transform.localScale=Vector3.one;
            // Strip source-specific behaviour/events, but preserve every native component needed by REPOLib and PhotonNetwork.
            foreach (var b in item.GetComponentsInChildren<MonoBehaviour>(true)) if (b)
            {
                var n=b.GetType().Name;
                // Kept components get every UnityEvent field replaced with an empty event so the
                // source's wired callbacks stop firing. PhysObjectParticles is matched by type
                // name. DestroyImmediate is used because deferred Destroy would leave the
                // components in place during registration.
                if(!(b is ValuableObject || b is PhysGrabObject || b is PhysGrabObjectImpactDetector || b is RoomVolumeCheck || b is PhotonView || b is PhotonTransformView || n=="PhysObjectParticles")) UnityEngine.Object.DestroyImmediate(b);
                else foreach(var f in b.GetType().GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic)) if(f.FieldType==typeof(UnityEvent)) f.SetValue(b,new UnityEvent());
            }
            // Clears the source's visuals, shapes, joints, animation, sound and particle objects;
            // the custom model and a single box collider replace them below.
            foreach(var renderer in item.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(renderer);
            foreach(var mesh in item.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(mesh);
            foreach(var animator in item.GetComponentsInChildren<Animator>(true)) UnityEngine.Object.DestroyImmediate(animator);
            foreach(var audio in item.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(audio);
            foreach(var collider in item.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            foreach(var joint in item.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(joint);
            foreach(var particle in item.GetComponentsInChildren<ParticleSystem>(true)) UnityEngine.Object.DestroyImmediate(particle.gameObject);
            Assets.BuildModel("loot_"+def.id, 100+def.index, item.transform).GetComponent<CreatureRig>().motion = 0f;
            var bounds = Assets.Bounds("loot_"+def.id);
            // The box collider is sized from the model's bounds and sits on its own child that
            // also carries PhysGrabObjectCollider.
            var colliderHost = new GameObject("Collider"); colliderHost.transform.SetParent(item.transform,false); var box=colliderHost.AddComponent<BoxCollider>(); box.center=bounds.center; box.size=bounds.size; colliderHost.AddComponent<PhysGrabObjectCollider>();
            // Puts the centre of mass at the model's bounds centre so the body balances around
            // what is visible.
            var body = item.GetComponent<Rigidbody>(); body.mass=def.mass; body.centerOfMass=bounds.center;
            // def.size must spell a ValuableVolume.Type member exactly, or Enum.Parse throws and
            // the prefix logs the failure. Fresh Value and PhysAttribute presets per item keep
            // definitions from sharing the source's presets.
            var valuable = item.GetComponent<ValuableObject>(); valuable.volumeType=(ValuableVolume.Type)Enum.Parse(typeof(ValuableVolume.Type),def.size); valuable.valuePreset=ScriptableObject.CreateInstance<Value>(); valuable.valuePreset.valueMin=def.valueMin; valuable.valuePreset.valueMax=def.valueMax; valuable.physAttributePreset=ScriptableObject.CreateInstance<PhysAttribute>(); valuable.physAttributePreset.mass=def.mass; valuable.dollarValueOverride=0; valuable.dollarValueSet=false; valuable.debugVolume=false;
            var phys = item.GetComponent<PhysGrabObject>(); phys.massOriginal=def.mass; phys.colliders=new List<Transform>();
            var detector = item.GetComponent<PhysGrabObjectImpactDetector>(); detector.particleDisable=true; detector.slidingDisable=true; detector.particleBreakSmokeDisable=true;
            // Falls back to a mixer group named "Sound Effects" when Assets.Mixer is null. Sound
            // is fully 3D, with linear falloff from 1 to 20 units.
            var audio2 = item.AddComponent<AudioSource>(); audio2.outputAudioMixerGroup=Assets.Mixer??Resources.FindObjectsOfTypeAll<AudioMixerGroup>().FirstOrDefault(g=>g.name=="Sound Effects"); audio2.spatialBlend=1; audio2.minDistance=1; audio2.maxDistance=20; audio2.playOnAwake=false; audio2.dopplerLevel=0; audio2.rolloffMode=AudioRolloffMode.Linear;
            item.AddComponent<LootBehavior>().index=def.index;
            // Drops observed entries that the destruction above left null, so the PhotonView lists
            // only live components.
            foreach(var view in item.GetComponentsInChildren<PhotonView>(true)) view.ObservedComponents.RemoveAll(x=>!x);
            // A null result aborts with an exception that the prefix catches; items added earlier
            // stay in Prefabs.
            if(Valuables.RegisterValuable(valuable)==null) throw new InvalidOperationException("Loot registration rejected "+def.name);
            Prefabs.Add(def.index,item);
        }
        Plugin.Log.LogInfo("Registered 16 original valuables across all seven native size classes; 8 have randomized effects.");
    }
}
[HarmonyPatch(typeof(ValuableDirector), "Start")]
static class LootRegistrationPatch
{
    /// <summary>
    /// Does nothing until Plugin.Ready. Exceptions are logged rather than thrown, so
    /// ValuableDirector.Start still runs.
    /// </summary>
    [HarmonyPrefix] static void Prefix() { if (!Plugin.Ready) return; try { LootFactory.Register(); } catch(Exception ex) { Plugin.Log.LogError("Loot registration failed: "+ex); } }
}
public sealed class LootBehavior : MonoBehaviour
{
    /// <summary>
    /// Assigned right after AddComponent while the template is inactive. As a serialized public
    /// field, its value is carried into every spawned copy before that copy's Awake reads it.
    /// </summary>
    public int index;
    LootDef def; PhysGrabObject phys; Rigidbody body; PhotonView view; AudioSource audio; CreatureRig rig; float next;
    float warning=-1,restoreAt; int outcome; Light lamp;
    /// <summary>
    /// The first effect waits 10 s of held time plus a per-index stagger; for example, index 6
    /// waits 10 + 1.98 = 11.98 s.
    /// </summary>
    void Awake() { def=LootFactory.Definitions[index]; phys=GetComponent<PhysGrabObject>(); body=GetComponent<Rigidbody>(); view=GetComponent<PhotonView>(); audio=GetComponent<AudioSource>(); rig=GetComponentInChildren<CreatureRig>(); next=10+index*0.33f; }
    void OnDisable() { Restore(); }
    /// <summary>
    /// Undoes the weight effect and the disco lamp; setting restoreAt to 0 disarms the timed
    /// restore.
    /// </summary>
    void Restore() { if(body&&def!=null) body.mass=def.mass; if(phys&&def!=null) phys.massOriginal=def.mass; restoreAt=0; if(lamp) lamp.enabled=false; }
    void Update()
    {
        // Volume, mixer, timed restore and lamp flicker run on every client; the effect logic
        // below this point runs only on the master or in singleplayer.
        if(!phys||!body) return; audio.volume=Plugin.Volume.Value; if(Assets.Mixer) audio.outputAudioMixerGroup=Assets.Mixer;
        // The sine term maps -1..1 to 0..1, so intensity swings between .2 and 1.3 at 8 rad/s.
        if(restoreAt>0&&Time.time>=restoreAt) Restore(); if(lamp&&lamp.enabled) lamp.intensity=Mathf.Lerp(.2f,1.3f,.5f+.5f*Mathf.Sin(Time.time*8));
        if(!SemiFunc.IsMasterClientOrSingleplayer()||string.IsNullOrEmpty(def.effect)||!Plugin.LootEffects.Value) return;
        if(!LevelGenerator.Instance||!LevelGenerator.Instance.Generated||phys.dead||(phys.roomVolumeCheck&&phys.roomVolumeCheck.inTruck)) return;
        // warning is -1 when idle. During its 1.5 s countdown the grab check is skipped, so the
        // effect fires even if the item is dropped. Afterwards next is re-rolled to between 16 and
        // 26 s.
        if(warning>=0){warning-=Time.deltaTime;if(warning<=0){warning=-1;Fire();next=UnityEngine.Random.Range(16f,26f);}return;}
        // Only held time drains the countdown.
        if(!phys.grabbed) return; next-=Time.deltaTime;
        // The int Range excludes its maximum, so outcome is 0 or 1.
        if(next<=0){outcome=UnityEngine.Random.Range(0,2);warning=1.5f;Cue(0,outcome);}
    }
    /// <summary>
    /// An RPC to All also reaches the master, so in multiplayer the master shows the cue through
    /// the RPC like everyone else.
    /// </summary>
    void Cue(int stage,int variant) { if(SemiFunc.IsMultiplayer()) view.RPC(nameof(EffectRPC),RpcTarget.All,stage,variant); else Show(stage,variant); }
    /// <summary>
    /// Ignores RPCs that MasterOnlyRPC rejects and any stage or variant outside 0..1.
    /// </summary>
    [PunRPC] void EffectRPC(int stage,int variant,PhotonMessageInfo info=default) { if(SemiFunc.MasterOnlyRPC(info)&&stage>=0&&stage<2&&variant>=0&&variant<2) Show(stage,variant); }
    void Show(int stage,int variant)
    {
        // The warning stage plays "tell" at .65 volume; firing plays "idle" for variant 0 or
        // "attack" for variant 1 at full volume.
        audio.PlayOneShot(Assets.LootClip(def,stage==0?"tell":variant==0?"idle":"attack"),stage==0?.65f:1);
        if(rig) rig.threat=stage==0?.8f:0;
        // The lamp is created once and then reused: cyan for outcome 0, magenta for outcome 1,
        // switched off by Update 3 s later through restoreAt.
        if(stage==1&&(def.effect=="confetti"||def.effect=="disco")) { AttackVisual.Burst(transform.position+Vector3.up*.4f,new CreatureDef{color=def.color}); if(def.effect=="disco"){ if(!lamp){var go=new GameObject("AH tiny disco lamp");go.transform.SetParent(transform,false);go.transform.localPosition=Vector3.up*.7f;lamp=go.AddComponent<Light>();lamp.type=LightType.Point;lamp.range=2.8f;lamp.shadows=LightShadows.None;} lamp.color=variant==0?Color.cyan:Color.magenta; lamp.enabled=true;restoreAt=Time.time+3;}}
    }
    void Fire()
    {
        // The cue goes out first; the physical part below happens only here on the master. Effects
        // without a case, and outcomes a case ignores, produce only the cue.
        Cue(1,outcome); switch(def.effect)
        {
            case "panic": if(outcome==1) Hop(1.7f); else Noise(9); break;
            case "toaster": if(outcome==0) Hop(1.3f); else if(!body.isKinematic) body.AddTorque(Vector3.up*.8f,ForceMode.VelocityChange); break;
            // For example, mass 2 becomes 1.1 for outcome 0 or 3.3 for outcome 1; Restore puts it
            // back after 4 s.
            case "weight": body.mass=def.mass*(outcome==0?.55f:1.65f); phys.massOriginal=body.mass; restoreAt=Time.time+4; break;
            case "disco": if(outcome==1) Noise(9); break;
            // Outcome 0 pulls nearby valuables toward this item and outcome 1 pushes them away.
            case "magnet": Nudge(outcome==0?-1:1,1.8f); break;
            case "confetti": if(outcome==1) Hop(1.1f); break;
            case "alarm": if(outcome==1) Noise(13); break;
            case "weather": if(outcome==1) Nudge(1,1.1f); else Noise(6); break;
        }
        SpawnDiagnostics.Write("LOOT EFFECT: "+def.name+"; outcome="+outcome+"; position="+transform.position);
    }
    void Noise(float range) { if(EnemyDirector.instance) SemiFunc.EnemyInvestigate(transform.position,range,false); }
    void Hop(float strength)
    {
        // Forces every grabbing player to let go before the upward impulse; ToArray iterates a
        // snapshot of the list.
        foreach(var g in phys.playerGrabbing.ToArray()) if(g) g.OverrideGrabRelease(-1,.5f);
        if(!body.isKinematic) body.AddForce(Vector3.up*strength,ForceMode.VelocityChange);
    }
    void Nudge(float sign,float strength)
    {
        var seen=new HashSet<Rigidbody>();
        foreach(var hit in Physics.OverlapSphere(transform.position,2.7f,SemiFunc.LayerMaskGetPhysGrabObject()))
        {
            // Skips non-valuables, this item, held or kinematic bodies, and bodies already pushed
            // through another of their colliders.
            var other=hit.GetComponentInParent<PhysGrabObject>(); if(!other||!other.isValuable||other==phys||other.grabbed||!other.rb||other.rb.isKinematic||!seen.Add(other.rb)) continue;
            var direction=other.rb.worldCenterOfMass-body.worldCenterOfMass;
            // Pushes only when no Default-layer geometry lies between the two centres of mass;
            // VelocityChange makes the push independent of mass.
            if(!Physics.Linecast(body.worldCenterOfMass,other.rb.worldCenterOfMass,LayerMask.GetMask("Default"),QueryTriggerInteraction.Ignore)) other.rb.AddForce(direction.normalized*strength*sign,ForceMode.VelocityChange);
        }
    }
}
