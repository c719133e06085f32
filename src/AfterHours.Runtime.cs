/*
 * Supports a creature pack at runtime in five parts. A Harmony prefix blocks StatsManager.SaveGame
 * while RuntimeTests.Active is set, and a postfix forces a spawn report after
 * EnemyDirector.AmountSetup on the host. A diagnostics writer sends lines to the BepInEx log and a
 * size-capped file. Static rule tables, keyed by creature index, decide spawn choice, thrown
 * attacks, hazards, search, threat and traversal. WorldHazard is the one component; it reports
 * contacts back to its CreatureBrain through HazardHit, and only on the authority side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
namespace AfterHours
{
    /// <summary>
    /// Returning false from a Harmony prefix skips the original SaveGame, so nothing is saved while
    /// RuntimeTests.Active is true; otherwise the game's save runs unchanged.
    /// </summary>
    [HarmonyPatch(typeof(StatsManager), "SaveGame")]
    internal static class TestSaveGuard
    {
        [HarmonyPrefix]
        private static bool Prefix() => !RuntimeTests.Active;
    }

    internal static class SpawnDiagnostics
    {
        /// <summary>
        /// Unscaled time before which an unforced Check returns at once; each run that gets past
        /// the gate sets it five seconds ahead.
        /// </summary>
        private static float next;
        /// <summary>
        /// Latches after the first file-write failure so the warning is logged once per session;
        /// nothing resets it.
        /// </summary>
        private static bool writeWarning;
        /// <summary>
        /// Text of the last report written; an identical report is dropped.
        /// </summary>
        private static string previous = "";
        /// <summary>
        /// Last unscaled time per "instanceId:message" key for throttled creature events; entries
        /// are never removed.
        /// </summary>
        private static readonly Dictionary<string, float> eventTimes = new Dictionary<string, float>();

        internal static void Write(string message)
        {
            // A missing config entry counts as disabled, the same as a false value.
            if (Plugin.DiagnosticsEnabled == null || !Plugin.DiagnosticsEnabled.Value) return;
            Plugin.Log.LogInfo(message);
            try
            {
                string path = Path.Combine(Paths.BepInExRootPath, "AfterHours-diagnostics.log");
                // Rotation: above 2097152 bytes (2 MiB) the log is copied over any old ".previous"
                // file and then truncated, so at most one older generation is kept.
                if (File.Exists(path) && new FileInfo(path).Length > 2097152L)
                {
                    File.Copy(path, path + ".previous", true);
                    File.WriteAllText(path, "");
                }
                // Uses a UTC round-trip timestamp, while the status file written by Check uses
                // local time.
                File.AppendAllText(path, DateTime.UtcNow.ToString("O") + " " + message + "\n");
            }
            catch (Exception ex)
            {
                // Failures never propagate; the message has already gone to Plugin.Log, and only
                // the first failure is reported.
                if (!writeWarning)
                {
                    writeWarning = true;
                    Plugin.Log.LogWarning("Could not write dedicated diagnostics: " + ex.Message);
                }
            }
        }

        internal static void CreatureEvent(CreatureBrain brain, string message, bool throttle = false)
        {
            if (Plugin.DiagnosticsEnabled == null || !Plugin.DiagnosticsEnabled.Value) return;
            // The key pairs the creature instance with the exact message text, so throttling is
            // per creature and per distinct message; a message that embeds changing values gets a
            // new key each time.
            string key = brain.GetInstanceID().ToString() + ":" + message;
            // Unscaled time keeps the window independent of timeScale. Example: logged at 100 s, a
            // repeat at 110 s is dropped, but one at 115 s passes because 15 is not less than 15.
            if (throttle && eventTimes.TryGetValue(key, out float last) && Time.unscaledTime - last < 15f) return;
            // Only throttled calls record a time; unthrottled calls neither consult nor update the
            // table.
            if (throttle) eventTimes[key] = Time.unscaledTime;
            Write("CREATURE " + brain.Def.name + ": " + message + "; authority=" + brain.Authority.ToString() + "; scene=" + SceneManager.GetActiveScene().name + "; position=" + brain.transform.position.ToString("F1"));
        }

        internal static void Check(bool force = false)
        {
            if (Plugin.DiagnosticsEnabled == null || !Plugin.DiagnosticsEnabled.Value) return;
            // A forced call skips the interval check but still pushes the next unforced check five
            // seconds out.
            if (!force && Time.unscaledTime < next) return;
            next = Time.unscaledTime + 5f;
            try
            {
                var players = PhotonNetwork.InRoom ? PhotonNetwork.PlayerList : null;
                // Reads each peer's "ah.version" custom property; a missing or non-string value
                // shows as NOT ADVERTISED.
                string peers = players == null ? "Single player / outside room" : string.Join("; ", players.Select(p => p.NickName + "=" + (p.CustomProperties["ah.version"] as string ?? "NOT ADVERTISED")));
                EnemyDirector director = EnemyDirector.instance;
                // Reads the director's non-public enemyListCurrent through reflection; if the
                // value is not a List<EnemySetup>, the roster reads "Not selected".
                List<EnemySetup> selected = director != null ? AccessTools.Field(typeof(EnemyDirector), "enemyListCurrent").GetValue(director) as List<EnemySetup> : null;
                string roster = selected == null ? "Not selected" : string.Join(", ", selected.Select(s => s != null ? s.name : "NULL"));
                string instances = director != null && director.enemiesSpawned != null ? string.Join("; ", director.enemiesSpawned.Where(e => e != null).Select(e => e.enemyName + " [" + (e.Spawned ? "active" : "despawned") + "]")) : "None";
                // The branches are checked in order: client, pack disabled, empty creature mask,
                // zero share, and only then the host percentage.
                string status = !Plugin.Host ? "Client: host selects enemies"
                    : !Plugin.PackEnabled.Value ? "Pack disabled; vanilla selection"
                    : Plugin.Mask == 0L ? "No creatures enabled; vanilla selection"
                    : Plugin.Share.Value == 0 ? "0%: vanilla selection"
                    : "Host percentage applies to next combat-floor selection";
                // Only annotates the status; the selection percentage is unaffected.
                if (!Plugin.AllPeersReady)
                    status += ". WARNING: some peer versions unconfirmed; every player needs After Hours. This does not override the percentage.";
                string report = "After Hours 1.1.10 - spawn diagnostics\nScene: " + SceneManager.GetActiveScene().name
                    + "\nNetwork: " + PhotonNetwork.NetworkClientState.ToString() + "; messageQueue=" + PhotonNetwork.IsMessageQueueRunning.ToString() + "; timeScale=" + Time.timeScale.ToString()
                    + "\nStatus: " + status
                    + "\nShare: " + Plugin.Share.Value.ToString() + "%"
                    + "\nRegistered definitions: " + Factory.Definitions.Count.ToString()
                    + "\nEnabled roster: " + string.Join(", ", Assets.Roster.Where(d => Plugin.IsEnabled(d.index)).Select(d => d.name))
                    + "\nPeer versions (network protocol, not package build): " + peers
                    + "\nSelected floor roster: " + roster
                    + "\nEnemy instances: " + instances;
                // The dedup means periodic checks on an unchanged state write nothing to either
                // file.
                if (report == previous) return;
                previous = report;
                // The status file is overwritten with just the latest report, while the log gets
                // the same report flattened to one line.
                File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "AfterHours-spawn-status.txt"), DateTime.Now.ToString("O") + "\n" + report + "\n");
                Write(report.Replace('\n', ' '));
            }
            catch (Exception ex)
            {
                // Any exception while gathering or writing is logged as a warning on every
                // occurrence, unlike the one-time warning in Write.
                Plugin.Log.LogWarning("Spawn diagnostics unavailable: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    internal static class SelectionReportPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Forcing the check captures the roster right after AmountSetup, regardless of the
            // five-second gate; clients and unready plugins skip it.
            if (Plugin.Ready && Plugin.Host) SpawnDiagnostics.Check(true);
        }
    }

    public static class SpawnPolicy
    {
        /// <summary>
        /// Any disqualifier (pack off, no enabled creatures, percent at or below 0) returns false
        /// before the roll is looked at, and 100 or more ignores the roll. Otherwise it is true
        /// when roll &lt; percent; with percent 30, roll 29 is true and roll 30 is false.
        /// </summary>
        public static bool UseCustom(int percent, int roll, bool packEnabled, int enabledCount)
        {
            if (!packEnabled || enabledCount <= 0 || percent <= 0) return false;
            if (percent >= 100) return true;
            return roll < percent;
        }
    }

    internal static class SpecialAttackRules
    {
        internal static bool Bomb(int index) => index == 2 || index == 12 || index == 21;
        /// <summary>
        /// Index 2 releases a single projectile; every other index gets three.
        /// </summary>
        internal static int Count(int index) => index == 2 ? 1 : 3;
        /// <summary>
        /// Stage delays grow linearly. Index 12 at stage 2 gives 0.08 + 0.68 = 0.76; the default at
        /// stage 1 gives 0.34. Index 2 ignores the stage.
        /// </summary>
        internal static float Release(int index, int stage)
        {
            switch (index)
            {
                case 12: return 0.08f + stage * 0.34f;
                case 2: return 0.1f;
            }
            return 0.12f + stage * 0.22f;
        }
        /// <summary>
        /// Same pattern as Release: index 12 at stage 1 gives 1.05 + 0.55 = 1.6, and the default at
        /// stage 2 gives 1.3 + 0.7 = 2.0.
        /// </summary>
        internal static float Fuse(int index, int stage)
        {
            switch (index)
            {
                case 12: return 1.05f + stage * 0.55f;
                case 2: return 1.1f;
            }
            return 1.3f + stage * 0.35f;
        }
        internal static float Flight(int index) => index == 21 ? 0.6f : 0.65f;
        internal static float Radius(int index)
        {
            switch (index)
            {
                case 12: return 1.25f;
                case 2: return 1.55f;
            }
            return 1.05f;
        }
        /// <summary>
        /// 0 means no lingering hazard, and HazardRadius and HazardDuration return 0 for those
        /// indices. Kinds 1 to 3 pick the fragment shape, colour and count in WorldHazard.Create.
        /// </summary>
        internal static int HazardKind(int index)
        {
            switch (index)
            {
                case 29: return 2;
                case 2: return 1;
                case 21: return 3;
            }
            return 0;
        }
        internal static float HazardRadius(int index)
        {
            switch (index)
            {
                case 29: return 2.1f;
                case 2: return 1.35f;
                case 21: return 0.95f;
            }
            return 0f;
        }
        internal static float HazardDuration(int index)
        {
            switch (index)
            {
                case 29: return 6.5f;
                case 2: return 5.5f;
                case 21: return 4.5f;
            }
            return 0f;
        }
        /// <summary>
        /// Counts as crossed when the moment falls after the previous frame's time and at or
        /// before the current one, so a moment hit exactly counts on one frame only.
        /// </summary>
        internal static bool Crossed(float previous, float current, float moment) => previous < moment && current >= moment;
        /// <summary>
        /// Clamps to [0,1], then applies smoothstep 3t² − 2t³; 0.25 gives 0.15625 and 0.5 gives
        /// 0.5.
        /// </summary>
        internal static float Smooth(float value)
        {
            float t = Math.Max(0f, Math.Min(1f, value));
            return t * t * (3f - 2f * t);
        }
        /// <summary>
        /// Time is clamped to [0, 3.2]. The spin eases in over 0.7 s, turns at a steady 288°/s,
        /// then eases out over the last 0.7 s. The pieces meet at 100.8° (t = 0.7) and 619.2° (t =
        /// 2.5) with matching rates, and end at 720°, two full turns, with zero rate.
        /// </summary>
        internal static float SpinDegrees(float time)
        {
            float t = Math.Max(0f, Math.Min(3.2f, time));
            float rate = 288f;
            if (t < 0.7f)
                return rate * 0.7f * (float)(Math.Pow(t / 0.7f, 3d) - 0.5 * Math.Pow(t / 0.7f, 4d));
            if (t < 2.5f)
                return rate * (t - 0.35f);
            float u = (t - 2.5f) / 0.7f;
            return rate * (2.15f + 0.7f * (u - (float)Math.Pow(u, 3d) + 0.5f * (float)Math.Pow(u, 4d)));
        }
    }

    internal static class SpeciesStateRules
    {
        /// <summary>
        /// Mimics get 0.85; the others get 0.22 + (i % 6) × 0.09, so index 7 gives 0.31, with a
        /// range of 0.22 to 0.67.
        /// </summary>
        internal static float Notice(int i) => BehaviorRules.Style(i) == HuntStyle.Mimic ? 0.85f : 0.22f + i % 6 * 0.09f;
        internal static int SearchLegs(int i) => 1 + i % 3;
        /// <summary>
        /// Radius grows with each leg. Index 5 at leg 2 gives 1.1 + 1.7 + 0.18 = 2.98.
        /// </summary>
        internal static float SearchRadius(int i, int leg) => 1.1f + leg * 0.85f + i % 4 * 0.18f;
        /// <summary>
        /// Builds a whole-degree angle from the index and leg, then converts it to radians. Index 1
        /// at leg 0 gives 137°, about 2.39 rad.
        /// </summary>
        internal static float SearchAngle(int i, int leg) => (i * 137 + leg * 113) % 360 * 3.1415927f / 180f;
        internal static float SearchPause(int i) => 0.35f + i % 5 * 0.11f;
        /// <summary>
        /// A miss adds 0.28 s. Index 2 missing gives 0.48 + 0.22 + 0.28 = 0.98.
        /// </summary>
        internal static float Recovery(int i, bool hit) => 0.48f + i % 6 * 0.11f + (hit ? 0f : 0.28f);
        internal static bool Retreats(int i)
        {
            HuntStyle style = BehaviorRules.Style(i);
            return style == HuntStyle.Artillery || style == HuntStyle.Flanker || style == HuntStyle.Skirmisher || style == HuntStyle.Mimic;
        }
        internal static float RetreatDistance(int i) => 1.7f + i % 4 * 0.35f;
        /// <summary>
        /// Steps of 0.01 give a pitch from 0.94 to 1.06 for non-negative inputs.
        /// </summary>
        internal static float AudioPitch(int i, int sequence) => 0.94f + (i * 17 + sequence * 7) % 13 * 0.01f;
    }

    internal static class ThreatRules
    {
        /// <summary>
        /// Only indices 38 to 40 wait 7 s of exposure before they are pressured; all others wait
        /// 3.2 s.
        /// </summary>
        internal static float Patience(int index) => index < 38 || index > 40 ? 3.2f : 7f;
        internal static bool Pressured(int index, float exposure) => exposure >= Patience(index);
        internal static bool CloseAttack(int index, float exposure, float distance, float cooldown, bool visible) => visible && cooldown <= 0f && distance <= 3.4f && Pressured(index, exposure);
        /// <summary>
        /// Scales the authored cooldown by 0.45 and keeps it within [1.5, 3.2]: 5 gives 2.25, and 2
        /// gives 0.9, which is raised to 1.5.
        /// </summary>
        internal static float Cooldown(float authored) => Math.Clamp(authored * 0.45f, 1.5f, 3.2f);
        /// <summary>
        /// Example: authored 3, pace 1 and exposure 7 give 3.54 × 1 × 1.12 ≈ 3.96.
        /// </summary>
        internal static float ChaseSpeed(float authored, float pace, float exposure) => Math.Clamp(authored * 1.18f, 1.6f, 4.8f) * Math.Clamp(pace, 0.04f, 1.15f) * (exposure > 6f ? 1.12f : 1f);
        /// <summary>
        /// Aim follows the target until 0.12 s before the windup ends, but for at least 0.1 s; a
        /// 0.5 s windup tracks until 0.38 s.
        /// </summary>
        internal static bool TrackCloseAim(float age, float windup) => age < Math.Max(0.1f, windup - 0.12f);
        /// <summary>
        /// A ready signature attack wins unless a close attack is also ready and the target is
        /// within 2.25.
        /// </summary>
        internal static bool SignatureBeforeClose(float distance, bool signatureReady, bool closeReady) => signatureReady && (!closeReady || distance > 2.25f);
        internal static float ContactRadius(int mode) => mode == 3 ? 1.85f : 1.95f;
        internal static float SignatureReach(float authoredRange) => Math.Max(1f, authoredRange - 0.3f);
        internal static float RushSpeed(int index)
        {
            switch (index)
            {
                case 13: return 8.5f;
                case 20: return 8f;
                case 24: return 8f;
                case 35: return 7.5f;
                case 30: return 5.8f;
                case 7: return 5.5f;
                default: return 6f;
            }
        }
        /// <summary>
        /// Yields 1 to 3 for non-negative indices; Tell and Duration treat mode 1 through their
        /// default branch.
        /// </summary>
        internal static int CloseMode(int index) => 1 + index % 3;
        internal static bool Detects(int index, float distance, float speed, bool talking, bool flashlight)
        {
            // Anything within 2.4 is always detected; beyond that, the listed indices need
            // movement, talking or a flashlight.
            if (distance <= 2.4f) return true;
            if (index == 5 || index == 13) return talking || speed > 1.35f;
            if (index == 22 || index == 33) return speed > 0.18f;
            if (index == 23) return flashlight;
            return true;
        }
        internal static float Tell(int mode)
        {
            switch (mode)
            {
                case 4: return 1.05f;
                case 3: return 1f;
                case 2: return 0.8f;
            }
            return 0.9f;
        }
        internal static float Duration(int mode)
        {
            switch (mode)
            {
                case 4: return 0.9f;
                case 3: return 1.3f;
                case 2: return 0.55f;
            }
            return 0.85f;
        }
        /// <summary>
        /// Mode 3 has two stages, with windows from 0.18 to 0.48 and from 0.78 to 1.08; the other
        /// modes have only stage 0. The test is an interval overlap, so a long frame with previous
        /// 0.1 and now 0.6 still hits mode 1's 0.12 to 0.42 window.
        /// </summary>
        internal static bool HitWindow(int mode, int stage, float now, float previous)
        {
            float start = mode == 3 ? (stage == 0 ? 0.18f : 0.78f) : mode == 4 ? 0.28f : mode == 2 ? 0.08f : 0.12f;
            float end = start + (mode == 2 ? 0.32f : 0.3f);
            return stage < (mode == 3 ? 2 : 1) && now >= start && previous <= end;
        }
    }

    internal static class TraversalRules
    {
        internal static bool Climbs(int i)
        {
            switch (i)
            {
                case 3: case 6: case 8: case 11: case 13: case 18: case 24: case 28: case 35:
                    return true;
                default:
                    return false;
            }
        }
        internal static bool ReachesUnder(int i)
        {
            switch (i)
            {
                case 0: case 3: case 5: case 8: case 11: case 13: case 14: case 16: case 20: case 28: case 35:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Requires a height gain strictly between 0.55 and 3.2, a distance under 6.5, a grounded
        /// creature and an expired cooldown. The non-short-circuit &amp; still yields the same
        /// result.
        /// </summary>
        internal static bool ShouldClimb(int i, float heightDelta, float distance, bool grounded, float cooldown) => Climbs(i) & grounded && cooldown <= 0f && heightDelta > 0.55f && heightDelta < 3.2f && distance < 6.5f;
        internal static bool ShouldReachUnder(int i, bool crawling, float distance, float cooldown) => ReachesUnder(i) & crawling && cooldown <= 0f && distance <= 4.1f;
    }

    public sealed class WorldHazard : MonoBehaviour
    {
        /// <summary>
        /// Owner of the hazard; once it is destroyed, the hazard removes itself on its next Update.
        /// </summary>
        internal CreatureBrain Brain;
        internal int id;
        internal int kind;
        internal float radius;
        /// <summary>
        /// Expiry in scaled Time.time, so pausing time lengthens the hazard's life.
        /// </summary>
        internal float until;
        /// <summary>
        /// Instance IDs of players already hit, so each player is hit at most once per hazard.
        /// </summary>
        private readonly HashSet<int> contacted = new HashSet<int>();

        /// <summary>
        /// Fragments lose their colliders and serve only as visuals; contact comes from the
        /// distance check in Update. Fragments step around a golden-angle spiral. Their spacing is
        /// pseudo-scattered between 0.22 and 0.92 of the radius; e = 1 lands at 0.479 × radius.
        /// </summary>
        internal static WorldHazard Create(CreatureBrain brain, int id, int kind, Vector3 position, float radius, float duration)
        {
            var root = new GameObject("After Hours persistent hazard");
            root.transform.position = position;
            var hazard = root.AddComponent<WorldHazard>();
            hazard.Brain = brain;
            hazard.id = id;
            hazard.kind = kind;
            hazard.radius = radius;
            hazard.until = Time.time + duration;
            Color color = kind == 2 ? new Color(0.31f, 0.48f, 0.18f) : kind == 1 ? new Color(0.72f, 0.58f, 0.35f) : new Color(0.26f, 0.19f, 0.13f);
            int count = kind == 3 ? 14 : 10;
            for (int e = 0; e < count; e++)
            {
                float angle = e * 2.39996f;
                float distance = radius * (0.22f + 0.7f * (e * 37 % 101) / 100f);
                var fragment = GameObject.CreatePrimitive(kind == 1 ? PrimitiveType.Sphere : PrimitiveType.Cube);
                fragment.name = "physical hazard fragment";
                Object.Destroy(fragment.GetComponent<Collider>());
                fragment.transform.SetParent(root.transform, false);
                fragment.transform.localPosition = new Vector3(Mathf.Cos(angle) * distance, 0.04f + e % 3 * 0.035f, Mathf.Sin(angle) * distance);
                fragment.transform.localRotation = Quaternion.Euler(e * 19 % 50, e * 71 % 180, e * 31 % 45);
                fragment.transform.localScale = kind == 2 ? new Vector3(0.045f, 0.18f, 0.045f) : kind == 1 ? new Vector3(0.16f, 0.045f, 0.2f) : new Vector3(0.14f, 0.055f, 0.1f);
                fragment.GetComponent<Renderer>().sharedMaterial = Assets.Material(color, false, kind == 3 ? 0.45f : 0.05f, 0.82f, brain.index * 17 + e);
            }
            return hazard;
        }

        private void Update()
        {
            if (!Brain || Time.time >= until)
            {
                Object.Destroy(gameObject);
                return;
            }
            // Scale stays full until the last 0.45 s, then shrinks toward 0.82; with 0.2 s left
            // the fade is about 0.44 and the scale about 0.9.
            float fade = Mathf.Clamp01((until - Time.time) / 0.45f);
            transform.localScale = Vector3.one * (0.82f + 0.18f * fade);
            // The visuals run on every peer, but contacts are checked only where the brain has
            // authority, so a hit is not applied from several machines.
            if (!Brain.Authority) return;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                // The negated greater-than comparison counts a player standing exactly on the
                // radius as inside. The ID is recorded before HazardHit is called.
                if (Brain.Eligible(player) && !contacted.Contains(player.GetInstanceID()) && !(CreatureBrain.Distance(transform.position, player.transform.position) > radius))
                {
                    contacted.Add(player.GetInstanceID());
                    Brain.HazardHit(player, id, kind, transform.position);
                }
            }
        }
    }

    internal enum HideRule
    {
        Cover = 0,
        EmptyHands = 1,
        Quiet = 2,
        Still = 3,
        Dark = 4,
        Crouch = 5,
        Separate = 6,
        FaceIt = 7,
        Walk = 8,
    }

    /// <summary>
    /// Looked up through BehaviorRules.Style; SpeciesStateRules uses it to pick Mimic notice timing
    /// and which styles retreat.
    /// </summary>
    internal enum HuntStyle
    {
        Pursuer = 0,
        Artillery = 1,
        Flanker = 2,
        Sentry = 3,
        Skirmisher = 4,
        Ambusher = 5,
        Charger = 6,
        Swarm = 7,
        Lurker = 8,
        Shepherd = 9,
        Mimic = 10,
        Trapper = 11,
        Predator = 12,
        Juggernaut = 13,
    }
}
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The constructor keeps nothing; the assembly name exists only in the attribute's metadata,
    /// and AllowMultiple allows one usage per assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
