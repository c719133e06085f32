/*
 * Runs one custom enemy. On the master client, or in single player, it perceives players, picks a
 * target, and paces pursuit, search and roaming. It also steps a timed attack cycle (Phase 0 idle,
 * 1 windup, 2 active, 3 recovery) measured from Began on the shared Clock. Every peer also drives
 * rig animation values, occlusion filtering and footsteps each frame. Attack state reaches peers
 * through StateRPC and OnPhotonSerializeView, which drop older Sequence values before calling
 * Apply. Begin lays out per-species geometry by index, and Attack or CloseStrike resolve it each
 * tick through Hit, whose hit set limits damage to once per player and stage within one attack.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
namespace AfterHours;

public sealed class CreatureBrain : MonoBehaviour, IPunObservable
{
    /// <summary>
    /// Selects the roster entry in Awake and is handed to every rules helper and per-species
    /// switch, so it must be a valid roster index before Awake runs.
    /// </summary>
    public int index;
    internal CreatureDef Def;
    internal Enemy Enemy;
    internal EnemyParent Parent;
    internal EnemyRigidbody Body;
    internal CreatureRig Rig;
    internal AudioSource Source;
    private PhotonView view;
    private AttackVisual visual;
    /// <summary>
    /// Keys are the player's instance ID shifted left 8 bits plus a stage (or 100 plus a pulse for
    /// pulls), e.g. ID 5, stage 2 gives 1282; cleared on Begin and Spawn.
    /// </summary>
    private readonly HashSet<long> hit = new();
    /// <summary>
    /// Phase is 0 idle, 1 windup, 2 active, 3 recovery; Sequence rises once per Begin so receivers
    /// can skip stale state; AttackMode 0 is the signature attack and receivers accept 0 to 4.
    /// </summary>
    internal int AttackMode, Sequence, Phase;
    private MimicPersona persona;
    /// <summary>
    /// Origin is where the attack started; A, B and C are species-specific points laid out in
    /// Begin; Forward is the flat facing at that moment.
    /// </summary>
    internal Vector3 Origin, A, B, C, Forward;
    /// <summary>
    /// Clock value at attack start; Age, and therefore every phase boundary, is measured from it,
    /// and Cancel rewrites it to skip ahead.
    /// </summary>
    internal double Began;
    internal float ActiveDuration;
    internal PlayerAvatar Target;
    /// <summary>
    /// cooldown gates new attacks, senseTimer throttles targeting to every .15 s, and exposure
    /// counts perceived seconds, capped at 20, that feed Hunting and chase speed.
    /// </summary>
    private float cooldown, senseTimer, idleTimer, roamTimer, lastActiveAge, exposure, pathCheck, stuckFor, traversalCooldown, noticeUntil, nextSearchStep;
    private int searchLeg;
    /// <summary>
    /// Kept only so the authority can replay hazards that are still live to a player who joins
    /// later.
    /// </summary>
    private readonly List<HazardState> activeHazards = new();
    /// <summary>
    /// expires is an absolute Clock time, so the remaining lifetime can be computed on replay.
    /// </summary>
    private class HazardState { public int id, kind; public Vector3 point; public float radius; public double expires; }
    /// <summary>
    /// Starts far in the past so the search-memory window is already expired until a player is
    /// seen.
    /// </summary>
    private float lastSeenTime = -100;
    /// <summary>
    /// lastTarget and olderTarget hold the target position from the last two stalking ticks;
    /// indices 11 and 19 aim at these trailing points.
    /// </summary>
    private Vector3 seenPosition, pathPosition, searchWaypoint, destination, lastTarget, olderTarget, visualPosition;
    /// <summary>
    /// Feet at the previous attack tick, so sweep tests cover the segment travelled between frames
    /// instead of one point.
    /// </summary>
    private Vector3 attackPathPrevious;
    private bool spawned, visualPositionReady;
    private float visualSpeed;
    private readonly Materials.MaterialTrigger surfaceMaterial = new();
    /// <summary>
    /// Sequence whose attack cue has already played; -1 lets the first attack play.
    /// </summary>
    private int audioAttackSequence = -1;
    private AudioSource footsteps, detailSource;
    private AudioLowPassFilter occlusionFilter;
    private float occlusionTimer;
    /// <summary>
    /// Last FootfallSerial seen from the rig; a change means the rig planted a foot this frame.
    /// </summary>
    private int lastFootfall;
    private float lastStepTime;
    private int idlePlaybackCount;
    /// <summary>
    /// Per-spawn counter giving hazards unique ids; reset in Spawn.
    /// </summary>
    private int hazardSerial;

    /// <summary>
    /// Signature windup comes from Def.tell; close modes use a per-mode tell.
    /// </summary>
    internal float Windup => AttackMode == 0 ? Def.tell : CloseCombatRules.Tell(index, AttackMode);
    internal Vector3 Feet => Body.transform.position;
    /// <summary>
    /// Only a fully idle creature with an expired cooldown may start an attack.
    /// </summary>
    internal bool CanAttack => Phase == 0 && cooldown <= 0;
    internal bool Hunting => ThreatRules.Pressured(index, exposure);
    /// <summary>
    /// In multiplayer PhotonNetwork.Time is shared, so a Began value sent by the master produces
    /// the same Age on every peer.
    /// </summary>
    internal static double Clock => SemiFunc.IsMultiplayer() ? PhotonNetwork.Time : Time.timeAsDouble;
    internal bool Authority => SemiFunc.IsMasterClientOrSingleplayer();
    internal float Age => (float)(Clock - Began);
    /// <summary>
    /// Requires a spawned, set-up parent and a living enemy; footsteps and all authority logic
    /// depend on it.
    /// </summary>
    internal bool IsCombat => Parent && Parent.Spawned && Parent.SetupDone && this.Enemy && !this.Enemy.Health.dead;

    void Awake()
    {
        // Def is fetched once here, so changing index after Awake does not change stats or clips.
        Def = Assets.Roster[index];
        this.Enemy = GetComponent<Enemy>(); Parent = GetComponentInParent<EnemyParent>();
        Body = Parent.GetComponentInChildren<EnemyRigidbody>(true); Rig = Parent.GetComponentInChildren<CreatureRig>(true);
        Source = Body.GetComponent<AudioSource>(); view = GetComponent<PhotonView>();
        // The mixer group is looked up once and cached on Assets.Mixer, preferring a group named
        // "Enemies" and falling back to "SFX".
        if (!Assets.Mixer) Assets.Mixer = Resources.FindObjectsOfTypeAll<AudioMixerGroup>().FirstOrDefault(g => g.name == "Enemies") ?? Resources.FindObjectsOfTypeAll<AudioMixerGroup>().FirstOrDefault(g => g.name == "SFX");
        Source.outputAudioMixerGroup = Assets.Mixer;
        // A second 3D source that layers the opposite attack variant at 16 % volume under the main
        // attack cue.
        detailSource = Body.gameObject.AddComponent<AudioSource>();
        detailSource.playOnAwake = false; detailSource.spatialBlend = 1; detailSource.minDistance = 1.5f;
        detailSource.maxDistance = 22; detailSource.dopplerLevel = 0; detailSource.rolloffMode = AudioRolloffMode.Linear;
        detailSource.outputAudioMixerGroup = Assets.Mixer;
        // The filter starts fully open at 22000 Hz; Update closes it when a wall lies between the
        // creature and the local player.
        occlusionFilter = Body.gameObject.AddComponent<AudioLowPassFilter>(); occlusionFilter.cutoffFrequency = 22000; occlusionFilter.lowpassResonanceQ = 1;
        // Separate footstep source with a shorter 12 m range so steps do not interrupt cues on the
        // main source.
        footsteps = Body.gameObject.AddComponent<AudioSource>(); footsteps.playOnAwake = false; footsteps.spatialBlend = 1;
        footsteps.minDistance = 1; footsteps.maxDistance = 12; footsteps.dopplerLevel = 0; footsteps.outputAudioMixerGroup = Assets.Mixer;
        // Spawn resets per-life state whenever the native spawn event fires.
        GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(Spawn);
        EnemyHealth health = GetComponent<EnemyHealth>();
        // Every peer that receives the hurt event plays the hurt cue and rig flinch, keyed by the
        // current Sequence.
        health.onHurt.AddListener(() => { Play("hurt"); Rig.Hurt(Sequence); SpawnDiagnostics.CreatureEvent(this, "hurt; health=" + this.Enemy.Health.healthCurrent + "/" + Def.health, true); });
        health.onDeath.AddListener(Die);
        PhysGrabObjectImpactDetector detector = Body.GetComponent<PhysGrabObjectImpactDetector>();
        // Forwards physics impact severities from the grab detector to the enemy rigidbody
        // handlers.
        detector.onImpactLight.AddListener(Body.LightImpact); detector.onImpactMedium.AddListener(Body.MediumImpact); detector.onImpactHeavy.AddListener(Body.HeavyImpact);
        // The first idle cue is staggered by index (index 10 gives 7 + 1.9 = 8.9 s), and a 3 s
        // cooldown blocks an attack right after creation.
        visual = gameObject.AddComponent<AttackVisual>(); visual.Brain = this; idleTimer = 7 + index * 0.19f; cooldown = 3; Live.Add(this);
    }
    /// <summary>
    /// Health is written in Start, after Awake resolved Def; persona is optional and only present
    /// on mimics.
    /// </summary>
    void Start() { this.Enemy.Health.healthCurrent = Def.health; persona = GetComponent<MimicPersona>(); }
    void OnDestroy() => Live.Remove(this);
    /// <summary>
    /// Drops visuals, targets and hazards so nothing is left over if the object is reactivated.
    /// </summary>
    void OnDisable() { if (visual) visual.Clear(); Phase = 0; Target = null; spawned = false; activeHazards.Clear(); }

    /// <summary>
    /// Resets every per-life timer and counter so nothing carries over from an earlier spawn;
    /// cooldown 2 gives a short grace before the first attack.
    /// </summary>
    private void Spawn()
    {
        spawned = true; Phase = 0; AttackMode = 0; exposure = 0; lastSeenTime = -100; stuckFor = 0; traversalCooldown = 0;
        noticeUntil = 0; nextSearchStep = 0; searchLeg = 0; hazardSerial = 0; activeHazards.Clear(); cooldown = 2; hit.Clear(); lastActiveAge = 0;
        Rig.threat = 0; visualPositionReady = false; visualSpeed = 0;
        if (Authority)
        {
            // A creature disabled in the host roster despawns immediately instead of becoming
            // active.
            if (!Plugin.IsEnabled(index)) { SpawnDiagnostics.CreatureEvent(this, "spawn rejected: disabled in host roster", true); Parent.Despawn(); return; }
            // If the native spawn check fails, the method returns before the active log and idle
            // cue, leaving the retry to the native spawner.
            if (!SemiFunc.EnemySpawn(this.Enemy))
            { SpawnDiagnostics.CreatureEvent(this, "spawn deferred: native spawn-point/clearance check failed; native retry scheduled", true); return; }
        }
        SpawnDiagnostics.CreatureEvent(this, "spawn active; health=" + Def.health + "; baseDamage=" + Def.damage + "; signatureCooldown=" + ThreatRules.Cooldown(Def.cooldown));
        // Indices 38 to 40 are excluded from idle cues here and at every other idle and footstep
        // call in this class.
        if (index < 38 || index > 40) Play("idle");
    }
    private void Die()
    {
        SpawnDiagnostics.CreatureEvent(this, "death");
        // The death cue goes to a detached object so despawning the creature on the authority does
        // not cut it off.
        PlayDetached("death"); AttackVisual.Burst(this.Enemy.CenterTransform.position, Def); if (Authority) Parent.Despawn();
    }
    /// <summary>
    /// The alternate clip alternates per play: for idle, the count before its increment plus index
    /// decides (count 3, index 4 gives 7, odd, so alt). For an attack, the detail source plays the
    /// other variant at 16 % volume with pitch clamped to .82–1.18 (base 1.2, not alt: 1.296
    /// becomes 1.18).
    /// </summary>
    private void Play(string cue) { if (!Source) return; bool alt = cue == "idle" ? (idlePlaybackCount++ + index) % 2 == 1 : cue == "attack" && (Sequence + index) % 2 == 1; Source.volume = Plugin.Volume.Value; Source.pitch = SpeciesStateRules.AudioPitch(index, Sequence + idlePlaybackCount); Source.PlayOneShot(Assets.Clip(Def, alt ? cue + "_alt" : cue)); if (cue == "attack" && detailSource) { detailSource.volume = Plugin.Volume.Value * 0.16f; detailSource.pitch = Mathf.Clamp(Source.pitch * (alt ? .91f : 1.08f), .82f, 1.18f); detailSource.PlayOneShot(Assets.Clip(Def, alt ? "attack" : "attack_alt")); } }
    private void PlayDetached(string cue)
    {
        // The creature can be destroyed in the same lifecycle step as its
        // death animation. A detached source keeps the clip alive for its
        // full duration instead of losing the state change to object teardown.
        GameObject sound = new("After Hours death sound") { transform = { position = this.Enemy.CenterTransform.position } };
        AudioSource source = sound.AddComponent<AudioSource>();
        source.spatialBlend = 1; source.minDistance = 2; source.maxDistance = 24; source.dopplerLevel = 0;
        source.rolloffMode = AudioRolloffMode.Linear; source.volume = Plugin.Volume.Value; source.outputAudioMixerGroup = Assets.Mixer;
        // The helper object is destroyed .1 s after the clip ends.
        source.clip = Assets.Clip(Def, cue); source.Play(); Destroy(sound, source.clip.length + .1f);
    }
    /// <summary>
    /// Only cue 0 (idle) is handled, and only when the call comes from the master.
    /// </summary>
    [PunRPC] private void CueRPC(int cue, PhotonMessageInfo info = default) { if (SemiFunc.MasterOnlyRPC(info) && cue == 0) Play("idle"); }

    // -------------------------------------------- decisions
    void Update()
    {
        // Nothing runs until the enemy, its health and the parent's setup exist.
        if (!this.Enemy || !this.Enemy.Health || !Parent.SetupDone) return;
        // Volumes are reapplied each frame so a change to the plugin volume setting takes effect
        // immediately.
        Source.volume = Plugin.Volume.Value; if (detailSource) detailSource.volume = Plugin.Volume.Value * .16f;
        occlusionTimer -= Time.deltaTime;
        // Every .18 s a linecast on the Default layer from the creature to the local player's
        // chest checks for walls. The cutoff then moves 9000 Hz toward 1800 when walled (22000
        // reaches 1800 in three checks) or 15000 Hz toward 22000 when clear (two checks back).
        if (occlusionFilter && occlusionTimer <= 0)
        {
            occlusionTimer = .18f;
            PlayerAvatar p = PlayerAvatar.instance;
            bool walled = p && Physics.Linecast(this.Enemy.CenterTransform.position, p.transform.position + Vector3.up * .6f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            occlusionFilter.cutoffFrequency = Mathf.MoveTowards(occlusionFilter.cutoffFrequency, walled ? 1800 : 22000, walled ? 9000 : 15000);
        }
        // Any of these states freezes the walk animation by forcing the target visual speed to
        // zero.
        bool blocked = this.Enemy.IsStunned() || this.Enemy.FreezeTimer > 0 || Body.grabbed || this.Enemy.Health.dead || !Parent.Spawned;
        float positionSpeed = 0;
        // Speed is measured from frame-to-frame displacement, ignoring jumps of 2 m or more such
        // as teleports; .05 m in .016 s gives about 3.1 m/s.
        if (visualPositionReady && Time.deltaTime > .001f) { float measured = Flat(Feet - visualPosition).magnitude; if (measured < 2) positionSpeed = measured / Time.deltaTime; }
        visualPosition = Feet; visualPositionReady = true;
        float physicalSpeed = Flat(Body.physGrabObject.rbVelocity).magnitude;
        // The larger of measured and rigidbody speed is used so either pushed or navigated motion
        // animates the legs.
        float targetVisualSpeed = blocked ? 0 : Mathf.Max(positionSpeed, physicalSpeed);
        // Visual speed eases up at 12 units/s and down at 7, so starts look quicker than stops.
        visualSpeed = Mathf.MoveTowards(visualSpeed, targetVisualSpeed, Time.deltaTime * (targetVisualSpeed > visualSpeed ? 12 : 7));
        Rig.strideRate = Locomotion.StrideRate(new Vector3(visualSpeed, 0, 0), Def.speed, blocked);
        Rig.motion = Mathf.Clamp01(Rig.strideRate);
        // Threat ramps 0 to 1 across the windup (windup .8, Age .4 gives .5), stays at 1 while
        // active, and is 0 otherwise.
        Rig.threat = Phase == 1 ? Mathf.Clamp01(Age / Windup) : Phase == 2 ? 1 : 0;
        Rig.attackPhase = Phase; Rig.attackTime = Mathf.Max(0, Age - Windup);
        Rig.attackMode = AttackMode; Rig.attackProgress = Phase == 1 ? Mathf.Clamp01(Age / Windup) : 0;
        // In recovery the pose clock restarts at the end of the active window; before that it
        // counts from the end of the windup.
        Rig.poseTime = Mathf.Max(0, Age - Windup - (Phase == 3 ? ActiveDuration : 0));
        // A footstep sound plays only on a new rig footfall while combat-ready, visibly moving
        // (motion above .12) and at least .16 s after the last step; the surface impulse is
        // heavier for higher tiers.
        if (lastFootfall != Rig.FootfallSerial)
        {
            lastFootfall = Rig.FootfallSerial;
            if (IsCombat && Rig.motion > .12f && Time.time - lastStepTime > .16f
                && (index < 38 || index > 40))
            { lastStepTime = Time.time; footsteps.volume = Plugin.Volume.Value * .32f; footsteps.pitch = SpeciesStateRules.AudioPitch(index, lastFootfall); footsteps.PlayOneShot(Assets.Clip(Def, "step")); if (Materials.Instance) Materials.Instance.Impulse(Feet + Vector3.up * .22f, Vector3.down, Def.tier == 3 ? Materials.SoundType.Heavy : Def.tier == 2 ? Materials.SoundType.Medium : Materials.SoundType.Light, true, true, surfaceMaterial, Materials.HostType.Enemy); }
        }
        // Everything below is decision logic and runs only on the authority while the creature is
        // in combat.
        if (!Authority || !IsCombat) return;
        // Disabling the species mid-round despawns it with a 3600 s respawn delay so it stays out.
        if (!Plugin.IsEnabled(index))
        { SpawnDiagnostics.CreatureEvent(this, "retired: disabled in host roster", true); Parent.DespawnedTimeMin = 3600; Parent.DespawnedTimeMax = 3600; Parent.Despawn(); return; }
        // Despawn windows are reapplied every frame from the encounter rules for this index.
        Parent.DespawnedTimeMin = EncounterRules.DespawnMin(index);
        Parent.DespawnedTimeMax = EncounterRules.DespawnMax(index);
        if (this.Enemy.CurrentState == EnemyState.Leaving) { Parent.Despawn(); return; }
        // Native stun/freeze bypasses FSM transitions. The creature must not attack during it.
        if (this.Enemy.IsStunned() || this.Enemy.FreezeTimer > 0 || Body.grabbed)
        { if (Phase == 1 || Phase == 2) Cancel(); this.Enemy.NavMeshAgent.Stop(.2f); return; }
        if (this.Enemy.CurrentState == EnemyState.Despawn) return;
        // Covers a spawn that was deferred and later completed by the native spawner without
        // running Spawn's activation path again.
        if (!spawned) spawned = true;
        float delta = Time.deltaTime;
        cooldown -= delta; idleTimer -= delta; traversalCooldown -= delta;
        bool perceived = Eligible(Target) && Visible(Target) && Senses(Target);
        // Exposure grows by one per second of perception up to 20 and decays at a species rate
        // when the target is not perceived.
        exposure = perceived
            ? Mathf.Min(20, exposure + delta)
            : Mathf.Max(0, exposure - delta * EscapeRules.AggressionDecay(index));

        // Idle cues play only when idle with no target, are broadcast so every peer hears them,
        // and recur after 11 to 19 s.
        if (idleTimer <= 0 && Phase == 0 && !Target && (index < 38 || index > 40))
        { idleTimer = Random.Range(11f, 19f); if (SemiFunc.IsMultiplayer()) view.RPC("CueRPC", RpcTarget.All, 0); else Play("idle"); }

        // Windup: the creature stays planted, and losing an eligible target cancels.
        if (Phase == 1)
        {
            this.Enemy.NavMeshAgent.Stop(.2f);
            if (!Eligible(Target)) { Cancel(); return; }
            // Index 8 aborts when the target looks straight at it (gaze above .8), and index 28
            // aborts unless it sits in the target's peripheral view.
            if (AttackMode == 0 && ((index == 8 && Gaze(Target) > .8f) || (index == 28 && !CombatRules.Peripheral(Gaze(Target))))) { Cancel(); return; }
            // During the early part of a close-mode windup, as decided by TrackCloseAim, the aim
            // point and facing follow the target.
            if (AttackMode != 0 && ThreatRules.TrackCloseAim(Age, Windup))
            { A = Target.transform.position; B = A; C = A; Vector3 aimed = Flat(A - Feet); if (aimed.sqrMagnitude > .01f) Forward = aimed.normalized; Face(A); }
            // Entering Phase 2 resets lastActiveAge so the first Attack call sweeps from active
            // time 0.
            if (Age >= Windup) { Phase = 2; lastActiveAge = 0; PlayAttack(); }
            return;
        }
        if (Phase == 2)
        {
            // Active time since the windup ended; passing the previous value lets Attack detect
            // timed windows crossed between frames.
            float t = Age - Windup;
            Attack(t, lastActiveAge); lastActiveAge = t;
            // At the end of the active window the creature enters recovery, holds briefly and
            // broadcasts the new phase.
            if (t >= ActiveDuration) { Phase = 3; this.Enemy.NavMeshAgent.Stop(.7f); SpawnDiagnostics.CreatureEvent(this, "attack finished; mode=" + AttackMode + "; contacts=" + hit.Count); SendState(); }
            return;
        }
        if (Phase == 3)
        {
            // Recovery length depends on whether anything was hit during this attack.
            float recovery = SpeciesStateRules.Recovery(index, hit.Count > 0);
            if (SpeciesStateRules.Retreats(index) && Eligible(Target))
            {
                // A zero vector normalizes to zero, so when standing on the target the retreat
                // falls back to the reverse of Forward.
                Vector3 back = Flat(Feet - Target.transform.position).normalized;
                if (back.sqrMagnitude < .01f) back = -Forward;
                if (NavMesh.SamplePosition(Feet + back * SpeciesStateRules.RetreatDistance(index), out NavMeshHit retreat, 1, -1)) { this.Enemy.NavMeshAgent.Stop(0); this.Enemy.NavMeshAgent.SetDestination(retreat.position); }
            }
            else this.Enemy.NavMeshAgent.Stop(.2f);
            // Recovery ends once Age passes windup plus active plus recovery (e.g. .8 + 1 + 1.2
            // gives Age above 3.0); a miss plays an idle cue, then the cooldown restarts.
            if (Age > Windup + ActiveDuration + recovery)
            { if (hit.Count == 0) if (index < 38 || index > 40) Play("idle"); Phase = 0; cooldown = ThreatRules.Cooldown(Def.cooldown); SendState(); }
            return;
        }
        // Disguised Mimics remain completely unhostile. Only an actual perceived threat wakes their hunt loop.
        if (persona && !Hunting && persona.Drive()) return;

        // The pace clock is offset by index so creatures of different species do not pulse in
        // step.
        float pace = Locomotion.Pace(Def.locomotion, (float)Clock + index * .37f);
        float style = Target ? BehaviorRules.SpeedFactor(index, cooldown, Hunting, Gaze(Target), Target.rbVelocity.magnitude) : 1;
        // With a target, speed scales with exposure and the species style factor; without one, it
        // is base speed times pace.
        this.Enemy.NavMeshAgent.OverrideAgent(Target ? ThreatRules.ChaseSpeed(Def.speed, pace, exposure) * style : Def.speed * pace, 12, .35f);
        // Targeting and everything after it run once per .15 s, which is why Roam decrements its
        // timer by exactly .15.
        senseTimer -= delta;
        if (senseTimer > 0) return;
        senseTimer = .15f; SelectTarget();
        if (!Target)
        {
            // Within the memory window, the creature searches around the last seen position.
            if (Time.time - lastSeenTime < EscapeRules.Memory(index))
            {
                this.Enemy.CurrentState = EnemyState.ChaseOut; this.Enemy.NavMeshAgent.OverrideAgent(3.8f, 14, .35f);
                this.Enemy.NavMeshAgent.Stop(0);
                // A new waypoint is picked once the pause expires or the current one is within .55
                // m.
                if (Time.time >= nextSearchStep || Distance(Feet, searchWaypoint) < .55f)
                {
                    // searchLeg stops at the leg count, so the last leg repeats; with 3 legs it
                    // goes 0, 1, 2, then stays on leg 2.
                    int legs = SpeciesStateRules.SearchLegs(index); int leg = System.Math.Min(searchLeg, legs - 1);
                    float angle = SpeciesStateRules.SearchAngle(index, leg), radius = SpeciesStateRules.SearchRadius(index, leg);
                    Vector3 method = seenPosition + new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
                    // The waypoint is snapped to the navmesh within 1.5 m, falling back to the
                    // seen position if none is found.
                    searchWaypoint = NavMesh.SamplePosition(method, out NavMeshHit bound, 1.5f, -1) ? bound.position : seenPosition;
                    searchLeg = System.Math.Min(legs, searchLeg + 1); nextSearchStep = Time.time + SpeciesStateRules.SearchPause(index);
                }
                this.Enemy.NavMeshAgent.SetDestination(searchWaypoint); Face(searchWaypoint); RecoverPath(searchWaypoint);
            }
            else
            {
                // Direct line of sight has expired. Stop fear/chase escalation
                // and let the creature settle instead of permanently sprinting.
                exposure = 0;
                this.Enemy.CurrentState = EnemyState.Roam; Roam();
            }
            return;
        }
        this.Enemy.CurrentState = EnemyState.ChasePlayer; this.Enemy.TargetPlayerAvatar = Target;
        // Pausing the parent's spawned timer keeps the creature from timing out while it chases.
        this.Enemy.TargetPlayerViewID = Target.photonView.ViewID; this.Enemy.SetChaseTimer(); Parent.SpawnedTimerPause(2);
        Vector3 ppos = Target.transform.position; float dist = Vector3.Distance(Feet, ppos);
        // Last-seen data refreshes on every sense tick with a target, so search starts from the
        // latest sighting.
        lastSeenTime = Time.time; seenPosition = ppos; this.Enemy.NavMeshAgent.Stop(0);
        // During the notice delay after first sighting, the creature only turns to face the
        // player.
        if (Time.time < noticeUntil)
        {
            this.Enemy.CurrentState = EnemyState.Notice; this.Enemy.NavMeshAgent.Stop(.25f);
            Face(ppos); return;
        }

        bool closeAttack = ThreatRules.CloseAttack(index, exposure, dist, cooldown, true);
        bool signature = dist <= Def.range && cooldown <= 0 && ReadyToAttack(Target, dist);
        // Reaching under cover uses close mode 4 and is chosen before any other attack.
        if (TraversalRules.ShouldReachUnder(index, Target.isCrawling && UnderCover(Target), dist, cooldown)) { Begin(Target, 4); return; }
        float relativeHeight = Target.transform.position.y - Feet.y;
        // The target counts as elevated when more than .55 m above the feet with no navmesh within
        // .45 m of them.
        bool elevated = relativeHeight > .55f && !NavMesh.SamplePosition(Target.transform.position, out _, .45f, -1);
        // A stuck-jump toward the player makes vertical pursuit; traversalCooldown keeps it to one
        // jump per 2.4 s.
        if (TraversalRules.ShouldClimb(index, elevated ? relativeHeight : 0, dist, this.Enemy.Grounded.grounded, traversalCooldown) && this.Enemy.Jump && !this.Enemy.Jump.jumping && !this.Enemy.Jump.jumpingDelay)
        {
            traversalCooldown = 2.4f; Vector3 launch = Flat(ppos - Feet).normalized;
            this.Enemy.Jump.StuckJumpOverride(.35f, 5.5f, 3.8f); this.Enemy.Jump.StuckTrigger(launch);
            SpawnDiagnostics.CreatureEvent(this, "vertical pursuit jump; height=" + relativeHeight.ToString("F1"));
        }
        // SignatureBeforeClose decides whether the signature attack wins over a close attack when
        // both are available.
        if (ThreatRules.SignatureBeforeClose(dist, signature, closeAttack)) { Begin(Target, 0); return; }
        if (closeAttack) { Begin(Target, CloseCombatRules.CloseMode(index)); return; }
        float gaze = Gaze(Target);
        // Some species freeze and stare while watched instead of approaching.
        if (BehaviorRules.HoldsWhenWatched(index, Hunting, gaze))
        { this.Enemy.NavMeshAgent.Stop(.3f); Face(ppos); return; }

        // Stalk around the side/behind their facing.
        Vector3 toMe = Flat(ppos - Feet).normalized;
        // A zero direction when standing on the target falls back to the creature's own facing.
        if (toMe.sqrMagnitude < .01f) toMe = transform.forward;
        Vector3 behind = -toMe;
        Vector3 side = Vector3.Cross(Vector3.up, toMe);
        float minimum = BehaviorRules.PreferredRange(index, cooldown, Hunting);
        float lateral = BehaviorRules.Lateral(index, (float)Clock, Hunting);
        // An ambusher that is not yet hunting takes its offset from the player's view direction,
        // placing the goal behind where they look.
        if (BehaviorRules.Style(index) == HuntStyle.Ambusher && !Hunting) { Vector3 prey = Flat((Target.localCamera ? Target.localCamera.transform : Target.transform).forward).normalized; if (prey.sqrMagnitude > .01f) behind = -prey; }
        Vector3 goal = ppos + behind * minimum + side * lateral;
        // If the routed point has no navmesh within 1.5 m, the previous destination is kept.
        if (NavMesh.SamplePosition(Locomotion.Route(Def.locomotion, transform.position, goal, (float)Clock, index), out NavMeshHit routeHit, 1.5f, -1))
            this.Enemy.NavMeshAgent.SetDestination(routeHit.position);
        Face(ppos); RecoverPath(ppos);
        // The signature attack can still begin after stalking movement has been set.
        if (signature) Begin(Target, 0);
        // Shifts target history so olderTarget always trails lastTarget by one stalking tick.
        olderTarget = lastTarget; lastTarget = Target.transform.position;
    }

    /// Sight first, with a near sense of player sound so the game reads dynamically.
    private void SelectTarget()
    {
        // Squared distances are compared, so only players within 18 m (3D) qualify, and the
        // nearest one that is both sensed and visible wins.
        PlayerAvatar previous = Target; Target = null; float best = 18 * 18;
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (!Eligible(p)) continue;
            float d = (p.transform.position - Feet).sqrMagnitude; if (d >= best) continue;
            bool sensed = Senses(p);
            if (!sensed) continue;
            if (!Visible(p))
            {
                // Indices 5 and 13 hear unseen players within 10 m who talk or move faster than 2
                // m/s; this refreshes the search point without taking a target.
                if (index == 5 || index == 13)
                    if (d < 100 && (p.voiceChat && p.voiceChat.isTalking || p.rbVelocity.magnitude > 2))
                    { seenPosition = p.transform.position; lastSeenTime = Time.time; }
                continue;
            }
            Target = p; best = d;
        }
        // Losing the target restarts the search pattern at the last seen position.
        if (previous && !Target)
        {
            searchLeg = 0; searchWaypoint = seenPosition; nextSearchStep = 0;
            SpawnDiagnostics.CreatureEvent(this, "target escaped; counter=" + EscapeRules.Label(index) + "; search=" + EscapeRules.Memory(index).ToString("F1") + "s");
        }
        // A newly acquired target starts the notice delay and plays an idle cue as a reaction.
        if (!previous && Target)
        {
            noticeUntil = Time.time + SpeciesStateRules.Notice(index);
            if (index < 38 || index > 40) Play("idle");
            SpawnDiagnostics.CreatureEvent(this, "target noticed; reaction=" + SpeciesStateRules.Notice(index).ToString("F2") + "s; pursuit=" + BehaviorRules.Style(index));
        }
    }
    private bool Senses(PlayerAvatar p)
    {
        // All perception factors are passed to EscapeRules.Detects, which decides detection for
        // this species.
        return EscapeRules.Detects(index, Distance(Feet, p.transform.position), p.rbVelocity.magnitude,
            p.voiceChat && p.voiceChat.isTalking, Flashlight(p), Carrying(p), p.isCrouching || p.isCrawling,
            Gaze(p), NearPlayers(p.transform.position, 3.5f));
    }
    /// <summary>
    /// Disabled, healthless or in-truck players are never targeted or hit.
    /// </summary>
    internal bool Eligible(PlayerAvatar p) => p && !p.isDisabled && p.playerHealth && (!p.RoomVolumeCheck || !p.RoomVolumeCheck.inTruck);
    internal static Vector3 Flat(Vector3 v) => new(v.x, 0, v.z);
    /// <summary>
    /// Horizontal distance only; height checks are done separately where needed.
    /// </summary>
    internal static float Distance(Vector3 a, Vector3 b) => Flat(a - b).magnitude;

    /// <summary>
    /// A ray runs from the creature's center to the player's vision point; any hit that is not the
    /// creature, the player, a Player-layer collider or a tumble body blocks sight.
    /// </summary>
    internal bool Visible(PlayerAvatar p)
    {
        if (!p) return false;
        Vector3 mine = this.Enemy.CenterTransform.position;
        Vector3 their = p.PlayerVisionTarget ? p.PlayerVisionTarget.VisionTransform.position : p.transform.position + Vector3.up*0.6f;
        foreach (var hit in Physics.RaycastAll(mine, (their - mine).normalized, (their - mine).magnitude, (int)SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            if (!hit.transform.IsChildOf(Parent.transform) && !hit.transform.IsChildOf(p.transform) && hit.transform.GetComponentInParent<PlayerAvatar>() != p && hit.collider.gameObject.layer != LayerMask.NameToLayer("Player") && !hit.collider.GetComponentInParent<PlayerTumble>())
                return false;
        return true;
    }
    /// <summary>
    /// Dot of the player's view direction with the direction to the creature: 1 is looking straight
    /// at it, 0 sideways, -1 away; .8 is roughly within 37 degrees.
    /// </summary>
    private float Gaze(PlayerAvatar p)
    {
        Transform cam = p.localCamera ? p.localCamera.transform : p.transform;
        Vector3 to = (this.Enemy.CenterTransform.position - cam.position).normalized;
        return Vector3.Dot(cam.forward, to);
    }
    /// <summary>
    /// A flashlight only counts when on and pointed within about 47 degrees of the creature (gaze
    /// above .68).
    /// </summary>
    private bool Flashlight(PlayerAvatar p) { return p.flashlightController && p.flashlightController.LightActive && Gaze(p) > .68f; }
    /// <summary>
    /// Carrying means holding a grabbed object that is neither an enemy nor a player.
    /// </summary>
    private bool Carrying(PlayerAvatar p) { return p.physGrabber && p.physGrabber.grabbedPhysGrabObject && !p.physGrabber.grabbedPhysGrabObject.isEnemy && !p.physGrabber.grabbedPhysGrabObject.isPlayer; }
    /// <summary>
    /// The player is under cover when something on the Default layer lies within 1.15 m above a
    /// point .12 m over their feet.
    /// </summary>
    private bool UnderCover(PlayerAvatar p) { return Physics.Raycast(p.transform.position + Vector3.up*.12f, Vector3.up, 1.15f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore); }
    /// <summary>
    /// Extra per-species conditions for the signature attack; species not listed are always ready.
    /// </summary>
    private bool ReadyToAttack(PlayerAvatar p, float distance)
    {
        switch (index)
        {
            case 0: case 6: case 10: case 31: return Carrying(p);
            case 33: return Gaze(p) > .55f && p.rbVelocity.magnitude > .7f;
            case 41: return distance < 3.5f;
            case 5: return NearPlayers(Feet, 3.5f) >= 2 || distance < 2;
            case 13: return p.isSprinting || (!p.isCrouching && p.rbVelocity.magnitude > 1.5f);
            case 20: return Gaze(p) > .6f;
            case 23: return Flashlight(p);
            case 28: return CombatRules.Peripheral(Gaze(p));
            default: return true;
        }
    }
    /// <summary>
    /// Counts eligible players within horizontal range, including the player at that point.
    /// </summary>
    private int NearPlayers(Vector3 point, float range) { return SemiFunc.PlayerGetList().Count(p => Eligible(p) && Distance(point, p.transform.position) < range); }
    private void Roam()
    {
        // Called once per sense tick, so the fixed .15 step matches elapsed time.
        roamTimer -= .15f;
        if (roamTimer <= 0 || Distance(transform.position, destination) < .6f)
        {
            // Every 5 s or on arrival, a level point 8 to 28 m away is chosen; without one the
            // creature stays put.
            roamTimer = 5f; LevelPoint anchor = SemiFunc.LevelPointGetPlayerDistance(transform.position, 8, 28, false);
            destination = anchor ? anchor.transform.position : transform.position;
        }
        Vector3 point = Locomotion.Route(Def.locomotion, transform.position, destination, (float)Clock, index);
        this.Enemy.NavMeshAgent.SetDestination(point); Face(destination);
    }
    private void Face(Vector3 point)
    {
        Vector3 d = Flat(point - transform.position);
        // Turns at most 36 degrees per call and ignores points almost directly underfoot.
        if (d.sqrMagnitude > .01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(d), 36);
    }

    internal void Begin(PlayerAvatar target, int mode = 0)
    {
        // The target must be visible at launch; later hit checks test visibility again per player.
        if (!CanAttack || !Eligible(target) || !Visible(target)) return;
        AttackMode = mode; Target = target; Origin = Feet;
        Forward = Flat(target.transform.position - Origin).normalized;
        // Forward falls back to the current facing when the target is almost directly above or
        // below.
        if (Forward.sqrMagnitude < .1f) Forward = transform.forward;
        // Defaults: aim at the target, one second active; the switch below reshapes these per
        // species.
        A = target.transform.position; B = Origin; C = A; ActiveDuration = 1;
        switch (index)
        {
            case 1: ActiveDuration=2.6f; A=Origin; break;
            case 2: ActiveDuration=1.7f; break;
            case 3: B=A+Vector3.Cross(Vector3.up,Forward)*2; A=Origin+Forward*.5f; ActiveDuration=3; break;
            case 4: A=Origin; B=Origin+Forward*Def.range; ActiveDuration=.45f; break;
            case 5: A=Origin; ActiveDuration=.7f; break;
            case 7: A=Origin; B=target.transform.position; ActiveDuration=1.15f; break;
            case 8: ActiveDuration=.9f; break;
            case 9: ActiveDuration=1; break;
            // Index 11 strikes where the target stood two stalking ticks ago, or its current
            // position if there is no history yet.
            case 11: B=olderTarget.sqrMagnitude>.01f ? olderTarget : A; A=B; ActiveDuration=.6f; break;
            case 12: B=A; A=B-Forward*1.7f; C=B+Forward*1.7f; ActiveDuration=2.7f; break;
            // Index 13 leads the target by half its horizontal velocity, capped at 2 m: a velocity
            // of (6,0,0) gives 3, clamped to 2.
            case 13: A+=Vector3.ClampMagnitude(Flat(target.rbVelocityRaw)*.5f,2); ActiveDuration=1; break;
            case 14: A=Origin; ActiveDuration=2.3f; break;
            case 15: A=Origin; ActiveDuration=1.2f; break;
            case 16: ActiveDuration=1.3f; break;
            case 17: A=Origin; ActiveDuration=3; break;
            case 18: A=Origin+Forward; B=Origin+Forward*2.25f; C=Origin+Forward*3.5f; ActiveDuration=1.6f; break;
            // Index 19 lays its three points along the target's recent trail, falling back to
            // points behind A along Forward.
            case 19: B=lastTarget.sqrMagnitude>.01f ? lastTarget : A-Forward*.8f; C=olderTarget.sqrMagnitude>.01f ? olderTarget : A-Forward*1.6f; ActiveDuration=1.9f; break;
            case 20: ActiveDuration=1; break;
            // Three points 2 m from the target at 0, 120 and 240 degrees around it.
            case 21: Vector3 g=A; A=g+Forward*2; B=g+Quaternion.Euler(0,120,0)*Forward*2; C=g+Quaternion.Euler(0,240,0)*Forward*2; ActiveDuration=2.6f; break;
            case 22: ActiveDuration=2.5f; break;
            case 23: A=Origin; ActiveDuration=1; break;
            case 24: A=Origin; B=Origin+Forward*5.5f; ActiveDuration=.85f; break;
            case 25: A=Origin; ActiveDuration=.55f; break;
            case 26: A=Origin; ActiveDuration=1.4f; break;
            case 27: A=Origin; ActiveDuration=2; break;
            case 28: ActiveDuration=.7f; break;
            case 29: ActiveDuration=2.5f; break;
            case 30: A=Origin+Forward*2+Vector3.Cross(Vector3.up,Forward)*1.2f; B=Origin+Forward*3.7f-Vector3.Cross(Vector3.up,Forward)*1.2f; C=Origin+Forward*5; ActiveDuration=2.1f; break;
            case 31: A=Origin; ActiveDuration=1.1f; break;
            case 32: A=Origin; B=Origin+Forward*7; ActiveDuration=2; break;
            // The offset goes to the side opposite the target's sideways movement relative to
            // Forward.
            case 33: B=A+Vector3.Cross(Vector3.up,Forward)*(Vector3.Dot(target.rbVelocity,Vector3.Cross(Vector3.up,Forward))>=0?-1.4f:1.4f); ActiveDuration=1.2f; break;
            case 34: A=Origin; ActiveDuration=2.2f; break;
            case 35: B=A+Vector3.Cross(Vector3.up,Forward)*2; ActiveDuration=2; break;
            case 36: A=Origin; B=Origin+Forward*7; ActiveDuration=3.5f; break;
            case 37: A=Origin; ActiveDuration=3.2f; break;
            case 38: A=Origin; ActiveDuration=.7f; break;
            case 39: A=Origin; ActiveDuration=1.5f; break;
            case 40: ActiveDuration=1.6f; break;
            case 41: A=Origin; ActiveDuration=1.2f; break;
        }
        // Close modes discard species geometry and aim all points at the target, with a per-mode
        // duration.
        if (AttackMode != 0)
        { A = target.transform.position; B = A; C = A; ActiveDuration = CloseCombatRules.Duration(index, AttackMode); }
        // The line attacks of indices 32 and 36 stop .15 m short of a wall within 7 m.
        if (AttackMode == 0 && (index == 32 || index == 36) && Physics.Raycast(Origin + Vector3.up * .7f, Forward, out RaycastHit obstacle, 7, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            B = Origin + Forward * Mathf.Max(0, obstacle.distance - .15f);
        if (AttackMode == 0 && SpecialAttackRules.Bomb(index))
        {
            // Bomb landing points are adjusted so each arc ends on open ground or is cut short.
            A = SafeLob(A); if (SpecialAttackRules.Count(index) > 1) { B = SafeLob(B); C = SafeLob(C); }
        }
        // Starting the windup bumps Sequence and timestamps Began; the announce flag makes every
        // peer play the tell.
        Phase = 1; Sequence++; Began = Clock; hit.Clear(); this.Enemy.NavMeshAgent.Stop(.25f);
        SpawnDiagnostics.CreatureEvent(this, "attack begin; mode=" + AttackMode + "; range=" + Distance(Feet, target.transform.position).ToString("F1") + "; exposure=" + exposure.ToString("F1"));
        SendState(true);
    }
    /// <summary>
    /// Jumps straight to recovery by rewinding Began so Age equals windup plus active time (windup
    /// .8, active 1 gives Began = Clock - 1.8).
    /// </summary>
    private void Cancel()
    {
        SpawnDiagnostics.CreatureEvent(this, "attack cancelled: stun, invalid target or signature counter", true);
        Phase = 3; Began = Clock - Windup - ActiveDuration; SendState();
    }
    private void PlayAttack()
    {
        // Resets the sweep trail so the first active tick starts at the current position.
        attackPathPrevious = Feet;
        // Index 9 teleports to its aim point, snapped to the navmesh within 1 m, when the active
        // phase starts.
        if (AttackMode == 0 && index == 9 && NavMesh.SamplePosition(A, out NavMeshHit teleportHit, 1, -1))
        { this.Enemy.EnemyTeleported(teleportHit.position); }
        if (AttackMode == 0 && index == 29)
            SpawnHazard(A, SpecialAttackRules.HazardKind(index), SpecialAttackRules.HazardRadius(index), SpecialAttackRules.HazardDuration(index));
        SendState();
    }

    /// <summary>
    /// Expired hazards are pruned before recording the new one, and every peer builds it through
    /// HazardRPC.
    /// </summary>
    private void SpawnHazard(Vector3 point, int kind, float radius, float duration)
    {
        int id = ++hazardSerial;
        activeHazards.RemoveAll(h => h.expires <= Clock);
        activeHazards.Add(new HazardState { id = id, kind = kind, point = point, radius = radius, expires = Clock + duration });
        if (SemiFunc.IsMultiplayer()) view.RPC("HazardRPC", RpcTarget.All, id, kind, point, radius, (float)duration);
        else HazardRPC(id, kind, point, radius, (float)duration);
    }
    /// <summary>
    /// Sends each live hazard to one player with its remaining lifetime, e.g. expiry 105 at Clock
    /// 102 gives 3 s.
    /// </summary>
    internal void ReplayHazards(Photon.Realtime.Player player)
    {
        if (!Authority || player == null) return;
        activeHazards.RemoveAll(h => h.expires <= Clock);
        foreach (HazardState hazard in activeHazards)
            view.RPC("HazardRPC", player, hazard.id, hazard.kind, hazard.point, hazard.radius, (float)(hazard.expires - Clock));
    }
    /// <summary>
    /// Accepts only master-sent calls with kind 1–3, radius .2–4 m and duration .5–10 s; a replayed
    /// hazard with under .5 s left is not recreated.
    /// </summary>
    [PunRPC] private void HazardRPC(int id, int kind, Vector3 point, float radius, float duration, PhotonMessageInfo info = default)
    { if ((SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) || kind < 1 || kind > 3 || radius < .2f || radius > 4 || duration < .5f || duration > 10) return; WorldHazard.Create(this, id, kind, point, radius, duration); }
    internal void HazardHit(PlayerAvatar p, int id, int kind, Vector3 point)
    {
        // The player must be visible from the hazard point itself, not from the creature.
        if (!VisibleFrom(point, p)) return;
        // Hazard hits use stage 64 + id % 128 (id 130 gives 66); kind 3 deals half damage, others
        // .3, and kind 2 adds an upward launch.
        Hit(p, 64 + id % 128, kind == 3 ? .5f : .3f, kind == 2 ? Vector3.up * 1.5f : default, point);
        if (kind == 1) { if (SemiFunc.IsMultiplayer()) view.RPC("AfflictionRPC", RpcTarget.All, p.photonView.ViewID, 3); else ApplyAffliction(p, 3); }
    }

    private void SendState(bool announce = false)
    {
        // Target travels as its view ID, or -1 when there is none.
        if (SemiFunc.IsMultiplayer()) view.RPC("StateRPC", RpcTarget.All, Sequence, Phase, Began, ActiveDuration, AttackMode, Origin, A, B, C, Forward, Target ? Target.photonView.ViewID : -1, announce);
        else Apply(Sequence, Phase, Began, ActiveDuration, AttackMode, Origin, A, B, C, Forward, announce);
    }
    [PunRPC] private void StateRPC(int sequence, int phase, double began, float duration, int attackMode, Vector3 origin, Vector3 a, Vector3 b, Vector3 c, Vector3 forward, int targetID, bool announce, PhotonMessageInfo info = default)
    {
        // Drops non-master calls, out-of-range values and any Sequence older than the current one.
        if (attackMode < 0 || attackMode > 4 || !SemiFunc.MasterOnlyRPC(info) || phase < 0 || phase > 3 || duration < 0 || duration > 5 || sequence < Sequence) return;
        // Peers resolve the target by view ID; -1 or an unknown ID leaves it null.
        if (!Authority) Target = SemiFunc.PlayerGetList().FirstOrDefault(p => p.photonView.ViewID == targetID);
        Apply(sequence, phase, began, duration, attackMode, origin, a, b, c, forward, announce);
    }
    private void Apply(int seq, int phase, double began, float duration, int attackMode, Vector3 origin, Vector3 a, Vector3 b, Vector3 c, Vector3 forward, bool announce)
    {
        AttackMode = attackMode;
        Sequence = seq; Phase = phase; Began = began; ActiveDuration = duration; Origin = origin; A = a; B = b; C = c; Forward = forward;
        // The tell plays only if the announce arrives while still in windup, so late messages stay
        // silent.
        if (announce && Age < Windup)
        {
            Source.Stop(); Play("tell");
        }
        // The attack cue plays once per sequence even though state arrives through both RPC and
        // stream; close modes cut the current clip first.
        if (phase == 2 && audioAttackSequence != seq)
        { audioAttackSequence = seq; if (AttackMode != 0) Source.Stop(); Play("attack"); }
    }
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        // Write order must match the read order below exactly.
        if (stream.IsWriting) { stream.SendNext(Sequence); stream.SendNext(Phase); stream.SendNext(Began); stream.SendNext(ActiveDuration); stream.SendNext(AttackMode); stream.SendNext(Origin); stream.SendNext(A); stream.SendNext(B); stream.SendNext(C); stream.SendNext(Forward); return; }
        int sequence = (int)stream.ReceiveNext(), phase = (int)stream.ReceiveNext();
        double began = (double)stream.ReceiveNext(); float duration = (float)stream.ReceiveNext(); int attackMode=(int)stream.ReceiveNext(); Vector3 origin=(Vector3)stream.ReceiveNext(), a=(Vector3)stream.ReceiveNext(), b=(Vector3)stream.ReceiveNext(), c=(Vector3)stream.ReceiveNext(), forward=(Vector3)stream.ReceiveNext();
        // Applies stream state only from the master on non-authority peers, for a sequence that is
        // not older, with values in range.
        if (SemiFunc.MasterOnlyRPC(info) && !Authority && sequence >= Sequence && phase >= 0 && phase <= 3 && duration >= 0 && duration <= 5 && attackMode >= 0 && attackMode <= 4) Apply(sequence, phase, began, duration, attackMode, origin, a, b, c, forward, false);
    }

    // -------------------------------------------- cue-specific attack geometry
    private bool Disk(PlayerAvatar p, Vector3 point, float r)
    { return Mathf.Abs(p.transform.position.y - point.y) < 1.7f && Distance(p.transform.position, point) <= r; }
    /// <summary>
    /// A 1.7 m vertical band plus horizontal distance from the segment.
    /// </summary>
    private bool Line(PlayerAvatar p, Vector3 a, Vector3 b, float width) { return Mathf.Abs(p.transform.position.y-a.y)<1.7f && CombatRules.SegmentDistance(p.transform.position.x,p.transform.position.z,a.x,a.z,b.x,b.z)<=width; }
    /// <summary>
    /// Horizontal cone test from origin with radius r; cos is the minimum cosine to the direction.
    /// </summary>
    private bool Cone(PlayerAvatar p, Vector3 origin, Vector3 direction, float r, float cos)
    { Vector3 v=Flat(p.transform.position-origin); return Mathf.Abs(p.transform.position.y-origin.y)<1.7f && CombatRules.Cone(v.x,v.z,direction.x,direction.z,r,cos); }
    /// <summary>
    /// Standing on the ground and not tumbling.
    /// </summary>
    private bool Ground(PlayerAvatar p) { return p.isGrounded && !p.isTumbling; }
    private void Hit(PlayerAvatar p, int stage = 0, float multiplier = 1, Vector3 force = default, Vector3? impactOrigin = null)
    {
        // The hit set admits each player only once per stage per attack; visibility is checked
        // from the impact origin when one is given.
        if (!Eligible(p) || !(impactOrigin.HasValue ? VisibleFrom(impactOrigin.Value, p) : Visible(p)) || !hit.Add(((long)p.GetInstanceID() << 8) + (uint)stage)) return;
        // Damage is scaled and rounded with a floor of 1 (damage 20, scale 1, multiplier .55 gives
        // 11), and landing a hit clears exposure.
        int damage = Mathf.Max(1, Mathf.RoundToInt(Def.damage * Plugin.DamageScale * multiplier)); exposure = 0;
        SpawnDiagnostics.CreatureEvent(this, "damage=" + damage + "; mode=" + AttackMode + "; stage=" + stage + "; targetView=" + p.photonView.ViewID);
        p.playerHealth.HurtOther(damage, p.transform.position, true, EnemyDirector.instance.enemiesSpawned.IndexOf(Parent), false);
        if (Materials.Instance) Materials.Instance.Impulse(impactOrigin ?? p.transform.position, force.sqrMagnitude > .01f ? force.normalized : Forward, Materials.SoundType.Heavy, false, true, surfaceMaterial, Materials.HostType.Enemy);
        // Listed species apply an affliction on signature hits: kind 3 for 2, 11 and 22, kind 1
        // for 5 and 33, kind 2 for the rest.
        if (AttackMode == 0 && (index == 2 || index == 4 || index == 5 || index == 11 || index == 16 || index == 20 || index == 22 || index == 23 || index == 33 || index == 36))
        {
            int kind = index == 2 || index == 11 || index == 22 ? 3 : index == 5 || index == 33 ? 1 : 2;
            if (SemiFunc.IsMultiplayer()) view.RPC("AfflictionRPC", RpcTarget.All, p.photonView.ViewID, kind); else ApplyAffliction(p, kind);
        }
        // A meaningful force knocks the player into a short tumble along it.
        if (force.sqrMagnitude > .01f && p.tumble)
        {
            p.tumble.TumbleRequest(true, false); p.tumble.TumbleOverrideTime(.5f); p.tumble.TumbleForce(force);
        }
    }
    [PunRPC] private void AfflictionRPC(int targetID, int kind, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info) || kind < 1 || kind > 3) return;
        // Each peer applies the affliction only if it owns the targeted local avatar.
        PlayerAvatar p = PlayerAvatar.instance; if (p && p.isLocal && p.photonView.ViewID == targetID) ApplyAffliction(p, kind);
    }
    private void ApplyAffliction(PlayerAvatar p, int kind)
    { if (!p.isLocal || !Eligible(p)) return; (p.GetComponent<CreatureAffliction>() ?? p.gameObject.AddComponent<CreatureAffliction>()).Apply(kind); }

    private void Dash(Vector3 point, float speed)
    {
        // High acceleration makes attack dashes snap to speed; the destination is snapped to the
        // navmesh within 1 m.
        this.Enemy.NavMeshAgent.OverrideAgent(speed, 30, .3f);
        if (NavMesh.SamplePosition(point, out NavMeshHit hit, 1, -1)) this.Enemy.NavMeshAgent.SetDestination(hit.position);
        this.Enemy.NavMeshAgent.Stop(0); Face(point);
    }
    private void Attack(float t, float prev)
    {
        // Once a previous tick passed the end, nothing more resolves; t is clamped so the final
        // tick evaluates the end exactly.
        if (prev > ActiveDuration) return;
        t=Mathf.Min(t,ActiveDuration);
        if (AttackMode != 0)
        {
            CloseStrike(t,prev);
            return;
        }
        // Sweep from wherever the brain stood last Update to this tick.
        Vector3 sweepOrigin=attackPathPrevious;
        // Reach for cones and disks is derived from the species range.
        float signatureReach=ThreatRules.SignatureReach(Def.range);

        // Dashing species move toward their points in timed legs (index 30 switches A to B to C at
        // .7 and 1.4 s); others hold position.
        if (index == 30) Dash(t < .7f ? A : t < 1.4f ? B : C, ThreatRules.RushSpeed(index));
        else if (index == 35) Dash(t < .9f ? A : B, ThreatRules.RushSpeed(index));
        else if (index==7) Dash(B, ThreatRules.RushSpeed(index));
        else if (index==24) Dash(B, ThreatRules.RushSpeed(index));
        else if (index==8 || index==13 || index==20 || index==28) Dash(A, ThreatRules.RushSpeed(index));
        else if (index==18) Dash(t<.5f?A:t<1?B:C,6);
        else this.Enemy.NavMeshAgent.Stop(.2f);
        // Index 14 draws loose valuables toward it within a 60 degree half-angle for its first
        // 1.25 s.
        if (index == 14 && t < 1.25f) MoveLoose(Origin, 4.5f, -1, Forward, .5f);
        // Index 17 swirls valuables inward, then flings them outward once when active time crosses
        // 1.65 s.
        if (index == 17 && t < 1.6f) MoveLoose(Origin, signatureReach, -1, Forward, -1, true);
        if (index==17 && SpecialAttackRules.Crossed(prev,t,1.65f)) MoveLoose(Origin,signatureReach,1,Forward,-1,false,true);

        if (SpecialAttackRules.Bomb(index))
        {
            // Each bomb stage detonates once, when active time crosses its fuse time between the
            // previous and current tick.
            for (int stage=0; stage<SpecialAttackRules.Count(index); stage++) if (SpecialAttackRules.Crossed(prev,t,SpecialAttackRules.Fuse(index,stage)))
            {
                Vector3 detonation=(stage==0?A:stage==1?B:C)+Vector3.up*.3f; float radius=SpecialAttackRules.Radius(index);
                SpawnDiagnostics.CreatureEvent(this, "bomb detonation; stage=" + stage + "; radius=" + radius);
                // The bomb stage is the hit stage, so one player can be hit once per bomb; index 2
                // deals full damage, other bombers .7, with an outward and upward push.
                foreach (PlayerAvatar p in SemiFunc.PlayerGetList()) if (Eligible(p) && Disk(p,detonation,radius)) Hit(p, stage, index==2?1:.7f, (Flat(p.transform.position-detonation)).normalized*2+Vector3.up, detonation);
                MoveLoose(detonation,radius,1,Forward,-1,false,true);
                int hazardKind=SpecialAttackRules.HazardKind(index);
                if (hazardKind > 0) SpawnHazard(detonation, hazardKind, SpecialAttackRules.HazardRadius(index), SpecialAttackRules.HazardDuration(index));
            }
            attackPathPrevious = Feet;
            return;
        }

        // Current spin direction, used by the index 37 valuable push.
        Vector3 sweep = Quaternion.Euler(0, SpecialAttackRules.SpinDegrees(t), 0) * Forward;
        if (index==37) PushLooseValuables(t);
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            // Players the creature cannot see from its center are skipped for all species here.
            if (!Eligible(p) || !Visible(p)) continue;
            float horizontal = Distance(p.transform.position, Origin);
            switch (index)
            {
                case 0: if(Carrying(p) && Line(p,Origin,A,.5f)) Hit(p, 0, 1, (Flat(Origin-p.transform.position)).normalized*4); break;
                // Three pulses: pulse i lands when t reaches .2 + .55i while prev is at most .4 +
                // .55i; for i = 1 that is t ≥ .75 and prev ≤ .95.
                case 1: for(int i=0;i<3;i++) if(t>=.2f+i*.55f && prev<=.4f+i*.55f && Cone(p,Origin,Forward,signatureReach,.3f)) Hit(p, i, .55f); break;
                case 3: if(!(p.isCrouching||p.isCrawling)&&Line(p,A,B,.34f)) Hit(p); break;
                case 4: if(Line(p,A,B,.38f)) Hit(p); break;
                case 5: if(Disk(p,A,3.5f) && (NearPlayers(p.transform.position,2.8f)>1||Disk(p,A,2))) Hit(p); break;
                // Catching a carrier also forces them to drop what they hold.
                case 6: if(Carrying(p)&&Line(p,Origin,A,.45f)) { Hit(p, 0, 1, (Flat(Origin-p.transform.position)).normalized*3); p.physGrabber.OverrideGrabRelease(-1, .5f); } break;
                case 7: if((Disk(p,Feet,1.35f)||Line(p,sweepOrigin,Feet,1.1f))&&Vector3.Dot(Flat(p.transform.position-transform.position),Forward)>-.2f) Hit(p,0,1,Forward*7+Vector3.up*2); break;
                case 8: if(Gaze(p)<.8f && (Disk(p,Feet,1.7f)||Line(p,sweepOrigin,Feet,1.3f))) Hit(p); break;
                case 9: if(Disk(p,A,1.5f)) Hit(p,0,1,Vector3.up*3); break;
                case 10: if(Carrying(p)&&Disk(p,A,1.4f)) Hit(p); break;
                case 11: if(Disk(p,A,1.25f)) Hit(p); break;
                case 13: if(Disk(p,Feet,1.35f)||Line(p,sweepOrigin,Feet,1.1f)) Hit(p); break;
                // Before 1.25 s it pulls once per .4 s pulse (t .9 gives pulse 2); from 1.35 to
                // 1.8 s it strikes within 2.3 m.
                case 14: if(Cone(p,Origin,Forward,signatureReach,.5f)) { if(t>=1.35f&&t<1.8f&&horizontal<2.3f) Hit(p); else if(t<1.25f) PullPlayer(p, (int)(t / .4f)); } break;
                case 31:
                    // Hits the carrier, forces a release and nudges the dropped object toward the
                    // creature.
                    if (Carrying(p) && Cone(p,Origin,Forward,signatureReach,.4f))
                    { PhysGrabObject held = p.physGrabber.grabbedPhysGrabObject; Hit(p,0,1,(Flat(Origin-p.transform.position)).normalized*1.5f); p.physGrabber.OverrideGrabRelease(-1, .5f); if (held && held.rb && !held.rb.isKinematic) held.rb.AddForce((Flat(Origin-held.transform.position)).normalized*.6f, ForceMode.VelocityChange); }
                    break;
                // Two swipes at +55 and -55 degrees in windows starting at 0 and .55 s, each
                // lasting .35 s.
                case 15: for(int i=0;i<2;i++) if(t>=i*.55f && t<i*.55f+.35f) if(Cone(p,Origin,Quaternion.Euler(0,i==0?55:-55,0)*Forward,signatureReach,.72f)) Hit(p,i,.7f); break;
                case 16: if(t>.18f&&Cone(p,Origin,Forward,signatureReach,.72f)) Hit(p); break;
                // Sub-steps of .02 s from 1.65 to 2.5 s sweep the cone at 420 degrees per second
                // (s = 1.9 gives 105 degrees), so fast frames skip no angle.
                case 17: if(t<1.25f&&horizontal<signatureReach) PullPlayer(p, (int)(t / .45f)); for(float s=Mathf.Max(prev,1.65f);s<=t&&s<2.5f;s+=.02f) if(Cone(p,Origin,Quaternion.Euler(0,(s-1.65f)*420,0)*Forward,signatureReach,.86f)) Hit(p,0,1,(Flat(p.transform.position-Origin)).normalized*3); break;
                case 18: for(int i=0;i<3;i++) if(t>=i*.5f && t<i*.5f+.35f) if(Disk(p,i==0?A:i==1?B:C,1)||Line(p,sweepOrigin,Feet,.9f)) Hit(p,i,.65f); break;
                case 19: for(int i=0;i<3;i++) if(t>=i*.55f && t<i*.55f+.5f) if(Disk(p,i==0?A:i==1?B:C,.85f)) Hit(p,i,.7f); break;
                case 20: if(Gaze(p)>.6f && (Disk(p,Feet,1.5f)||Line(p,sweepOrigin,Feet,1.15f))) Hit(p); break;
                case 22: if(p==Target && Distance(p.transform.position,A)>1.55f && horizontal<Def.range+1) Hit(p,0,1,(Flat(A-p.transform.position)).normalized*3); break;
                case 23: if(Flashlight(p)&&Disk(p,Origin,signatureReach)) { Hit(p); p.FlashlightFlicker(.75f); } break;
                case 24: if(Disk(p,Feet,1.2f)||Line(p,sweepOrigin,Feet,1)) Hit(p,0,1,Forward*4); break;
                case 25: if(!(p.isCrouching||p.isCrawling)&&Cone(p,Origin,Forward,signatureReach,.2f)) Hit(p,0,1,Forward*2+Vector3.up*1.3f); break;
                case 26: if(t<.45f && !(p.isCrouching||p.isCrawling) && Cone(p,Origin,Forward,signatureReach,.25f)) Hit(p,0,.7f); if(t>.8f&&Ground(p)&&Disk(p,Origin,Mathf.Max(2.6f,signatureReach-.7f))) Hit(p,1,.7f); break;
                case 27: if(t>.25f&&Cone(p,Origin,Forward,signatureReach,.65f)) Hit(p); break;
                case 28: if(CombatRules.Peripheral(Gaze(p)) && (Disk(p,Feet,1.7f)||Line(p,sweepOrigin,Feet,1.25f))) Hit(p); break;
                case 30: if(Disk(p,Feet,1)||Line(p,sweepOrigin,Feet,.85f)) Hit(p,0,1,Forward*2); break;
                // The front advances 3.6 m/s from A toward B; only the newly covered part is
                // tested (prev .5, t .6 covers 1.8 to 2.16 m).
                case 32: float from=Distance(A,B), cur=Mathf.Min(from,t*3.6f), old=Mathf.Min(from,prev*3.6f); if(t*3.6f<=from+.2f&&Line(p,A+Forward*old,A+Forward*cur,.48f)) Hit(p,0,1,Forward*2.2f); break;
                case 33: if(t>.35f&&Gaze(p)>.55f&&p.rbVelocity.magnitude>.7f&&Disk(p,B,1.45f)) Hit(p); break;
                case 34: if(t<.55f&&horizontal<signatureReach)Hit(p,0,.35f,(Flat(Origin-p.transform.position)).normalized*2.5f); if(t>1.2f&&horizontal>1.25f&&horizontal<signatureReach) Hit(p,1,.65f,(Flat(p.transform.position-Origin)).normalized*3); break;
                case 35: if(Disk(p,Feet,1.1f)||Line(p,sweepOrigin,Feet,.95f)) Hit(p,0,1,Forward*2.8f); break;
                // Three waves start .8 s apart, each moving 3.8 m/s along A to B, with stage i per
                // wave.
                case 36: for(int i=0;i<3;i++){float elapsed=t-i*.8f,prior=prev-i*.8f,length=Distance(A,B);if(elapsed>=0&&elapsed*3.8f<=length&&Line(p,A+Forward*Mathf.Max(0,prior)*3.8f,A+Forward*elapsed*3.8f,.48f))Hit(p,i,.55f);} break;
                // The spinning sweep is sub-stepped like index 17; hits before 1.6 s use stage 0
                // and later ones stage 1, so up to two per player.
                case 37: for(float s=Mathf.Max(prev,.35f);s<=t&&s<2.9f;s+=.02f){sweep=Quaternion.Euler(0,SpecialAttackRules.SpinDegrees(s),0)*Forward; if(!p.isCrouching&&!p.isCrawling&&Cone(p,Origin,sweep,signatureReach,.9f))Hit(p,s<1.6f?0:1,.55f,sweep*3);} break;
                case 38: if(Cone(p,Origin,Forward,signatureReach,.35f)) Hit(p); break;
                case 39: if(t>.5f&&Disk(p,A,2.1f)) Hit(p,0,1,(Flat(Origin-p.transform.position)).normalized*2); break;
                case 40: if(t>.2f&&(Line(p,A-Forward*2,A+Forward*2,.38f)||Line(p,A-Vector3.Cross(Vector3.up,Forward)*2,A+Vector3.Cross(Vector3.up,Forward)*2,.38f))) Hit(p); break;
                case 41: if(t>.15f&&Cone(p,Origin,Forward,3.5f,.45f)) Hit(p,0,1,Forward*3+Vector3.up); break;
            }
            // Index 29 also launches sprinting players inside a 2 m square and 1.5 m height band
            // around A.
            if (index == 29 && p.isSprinting && Mathf.Abs(p.transform.position.x-A.x) < 2 && Mathf.Abs(p.transform.position.z-A.z) < 2 && Mathf.Abs(p.transform.position.y-A.y) < 1.5f) Hit(p,0,1,Vector3.up*5);
        }
        attackPathPrevious = Feet;
    }
    /// If the body has not closed on its goal for a while, ask navigation for
    /// a usable point and try a stuck jump.
    private void RecoverPath(Vector3 goal)
    {
        // Checks every .75 s; the body is stuck when it moved under .15 m while still more than
        // 1.5 m from the goal.
        if (Time.time < pathCheck) return; pathCheck = Time.time + .75f;
        bool motionless = Distance(Feet, pathPosition) < .15f && Distance(Feet, goal) > 1.5f; pathPosition = Feet;
        // Three stuck checks in a row (2.25 s) clear the path, retarget a navmesh point near the
        // goal and try a grounded jump.
        stuckFor = motionless ? stuckFor + .75f : 0; if (stuckFor < 2.25f) return;
        stuckFor = 0; this.Enemy.NavMeshAgent.ResetPath(); this.Enemy.NavMeshAgent.Stop(0);
        if (NavMesh.SamplePosition(goal, out NavMeshHit bestPoint, 1, -1)) this.Enemy.NavMeshAgent.SetDestination(bestPoint.position);
        if (this.Enemy.Jump && this.Enemy.Grounded.grounded) this.Enemy.Jump.StuckTrigger(Flat(goal - Feet));
        SpawnDiagnostics.CreatureEvent(this, "pursuit path recovered", true);
    }

    private void CloseStrike(float t,float prev)
    {
        Vector3 sweepOrigin=attackPathPrevious;
        // Mode 2 stands still; the other modes dash at the target.
        if (AttackMode==2) this.Enemy.NavMeshAgent.Stop(.1f);
        else Dash(A,CloseCombatRules.Speed(index,AttackMode));
        foreach (PlayerAvatar p in SemiFunc.PlayerGetList())
        {
            if (!Eligible(p)) continue;
            // Mode 3 has two hit stages; the others have one.
            for(int stage=0;stage<(AttackMode==3?2:1);stage++)
            {
                if(!CloseCombatRules.HitWindow(index,AttackMode,stage,t,prev)) continue;
                // Mode 2 is a wide 3.4 m cone (cosine -.15, just over 90 degrees each side); mode
                // 4 adds the path from Origin to A; the others use a disk plus the travel segment.
                bool inside=AttackMode==2 ? Cone(p,Origin,Forward,3.4f,-.15f) : AttackMode==4 ? Disk(p,Feet,CloseCombatRules.Radius(index,AttackMode))||Line(p,sweepOrigin,Feet,1.1f)||Line(p,Origin,A,.6f) : Disk(p,Feet,CloseCombatRules.Radius(index,AttackMode))||Line(p,sweepOrigin,Feet,1.25f);
                float power=CloseCombatRules.Force(index,AttackMode);
                if(inside && Eligible(p) && Visible(p))
                {
                    int consequence=CloseCombatRules.Consequence(index);
                    // The push comes from the species consequence: 1 launches, 2 pulls in, 6
                    // shoves sideways; otherwise it pushes forward, with extra lift in mode 4.
                    Vector3 push=consequence==1 ? Forward*power*.45f+Vector3.up*(2.2f+power*.35f) :
                        consequence==2 ? (Flat(Origin-p.transform.position)).normalized*power :
                        consequence==6 ? Vector3.Cross(Vector3.up,Forward)*power :
                        AttackMode==4 ? Forward*power*.65f+Vector3.up*2 : Forward*power;
                    Hit(p,stage,CloseCombatRules.DamageScale(index,AttackMode),push);
                    // Consequence 3 makes a carrier drop what they hold; 4 and 5 apply afflictions
                    // 3 and 2.
                    if(consequence==3&&Carrying(p)) p.physGrabber.OverrideGrabRelease(-1,.5f);
                    if((consequence==4||consequence==5)&&Eligible(p)&&Visible(p))
                    {
                        int kind=consequence==4?3:2;
                        if(SemiFunc.IsMultiplayer()) view.RPC("AfflictionRPC",RpcTarget.All,p.photonView.ViewID,kind); else ApplyAffliction(p,kind);
                    }
                }
            }
        }
        attackPathPrevious=Feet;
    }
    /// <summary>
    /// Per-frame nudge of valuables within 5 m that lie within about 25 degrees of the spin
    /// direction and have a clear line from the creature.
    /// </summary>
    private void PushLooseValuables(float t)
    {
        Vector3 sweep=Quaternion.Euler(0,SpecialAttackRules.SpinDegrees(t),0)*Forward;
        HashSet<Rigidbody> done=new();
        foreach(Collider c in Physics.OverlapSphere(Origin,5,(int)SemiFunc.LayerMaskGetPhysGrabObject()))
        {
            PhysGrabObject g=c.GetComponentInParent<PhysGrabObject>();
            if(!g||!g.isValuable||g.grabbed||!g.rb||g.rb.isKinematic||!done.Add(g.rb)) continue;
            if(Vector3.Dot(Flat(g.transform.position-Origin).normalized,sweep)>=.9f
                && !Physics.Linecast(Origin+Vector3.up*.5f,g.rb.worldCenterOfMass,LayerMask.GetMask("Default"),QueryTriggerInteraction.Ignore))
                g.rb.AddForce(sweep*Time.deltaTime*2,ForceMode.VelocityChange);
        }
    }
    /// <summary>
    /// Pull pulses share the hit set with key 100 + pulse, so each pulse moves a player once.
    /// </summary>
    private void PullPlayer(PlayerAvatar p, int pulse = 0) { long id = ((long)p.GetInstanceID()<<8) + 100 + pulse; if(hit.Add(id) && p.tumble) { p.tumble.TumbleRequest(true,false); p.tumble.TumbleOverrideTime(.25f); p.tumble.TumbleForce(Flat(Origin-p.transform.position).normalized*1.4f); } }
    internal Vector3 BombPosition(int stage,float time)
    {
        Vector3 end=stage==0?A:stage==1?B:C;
        float progress=Mathf.Clamp01((time-SpecialAttackRules.Release(index,stage))/SpecialAttackRules.Flight(index));
        // A linear path from a release point .95 m above Origin to .18 m above the end, plus a
        // parabolic lift peaking at .85 m at progress .5.
        return Vector3.Lerp(Origin+Vector3.up*.95f,end+Vector3.up*.18f,progress)+Vector3.up*(4*progress*(1-progress)*.85f);
    }
    private Vector3 SafeLob(Vector3 end)
    {
        // The end snaps to the navmesh within 1 m, or falls back to 2 m ahead.
        if(!NavMesh.SamplePosition(end,out NavMeshHit ground,1,-1)) end=Origin+Forward*2; else end=ground.position;
        Vector3 origin=Origin+Vector3.up*.95f;
        // Reject a lob whose world arc is disrupted, shortening only that throw instead of deleting
        // its visual or authoritative damage.
        for(int i=1;i<=24;i++)
        {
            // Samples the same arc as BombPosition in 24 segments and sphere-casts each one with
            // radius .13.
            float u=i/24f; Vector3 point=Vector3.Lerp(Origin+Vector3.up*.95f,end+Vector3.up*.18f,u)+Vector3.up*(4*u*(1-u)*.85f);
            if(Physics.SphereCast(origin,.13f,(point-origin).normalized,out RaycastHit blocker,(point-origin).magnitude,LayerMask.GetMask("Default"),QueryTriggerInteraction.Ignore))
                return new Vector3(origin.x,Origin.y,origin.z);
            origin=point;
        }
        return end;
    }
    /// <summary>
    /// Same obstruction rules as Visible, but cast from an arbitrary point such as a detonation or
    /// hazard.
    /// </summary>
    private bool VisibleFrom(Vector3 source, PlayerAvatar p)
    {
        Vector3 their = p.PlayerVisionTarget ? p.PlayerVisionTarget.VisionTransform.position : p.transform.position + Vector3.up * .6f;
        foreach (var hit in Physics.RaycastAll(source, (their - source).normalized, (their - source).magnitude, (int)SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            if (!hit.transform.IsChildOf(Parent.transform) && !hit.transform.IsChildOf(p.transform) && hit.transform.GetComponentInParent<PlayerAvatar>() != p && !hit.collider.GetComponentInParent<PlayerTumble>() && hit.collider.gameObject.layer != LayerMask.NameToLayer("Player")) return false;
        return true;
    }
    /// <summary>
    /// sign -1 pulls toward the center and 1 pushes away; a cone of -1 accepts every direction;
    /// orbit adds a .75 tangential part.
    /// </summary>
    private void MoveLoose(Vector3 center,float radius,float sign,Vector3 forward,float cone,bool orbit=false,bool impulse=false)
    {
        HashSet<Rigidbody> done=new();
        foreach(Collider c in Physics.OverlapSphere(center,radius,(int)SemiFunc.LayerMaskGetPhysGrabObject()))
        {
            PhysGrabObject g=c.GetComponentInParent<PhysGrabObject>(); if(!g||!g.isValuable||g.grabbed||!g.rb||g.rb.isKinematic||!done.Add(g.rb)) continue;
            Vector3 away=Flat(g.rb.worldCenterOfMass-center); if(away.sqrMagnitude<.01f||Vector3.Dot(away.normalized,forward)<cone||Physics.Linecast(center+Vector3.up*.4f,g.rb.worldCenterOfMass,LayerMask.GetMask("Default"),QueryTriggerInteraction.Ignore)) continue;
            Vector3 impulse2=away.normalized*sign+(orbit?Vector3.Cross(Vector3.up,away.normalized)*.75f:Vector3.zero);
            // The force is clamped to 1.3 (outward plus orbit is 1.25, unclamped); impulse mode
            // applies 2.5 times once, otherwise deltaTime × 2.8 per frame.
            g.rb.AddForce(Vector3.ClampMagnitude(impulse2,1.3f)*(impulse?2.5f:Time.deltaTime*2.8f),ForceMode.VelocityChange);
        }
    }
    /// <summary>
    /// Every constructed brain registers in Awake and leaves in OnDestroy.
    /// </summary>
    internal static readonly HashSet<CreatureBrain> Live = new();
}
