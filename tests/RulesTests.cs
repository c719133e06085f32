// The rules and branches the jobs rest on, each checked at its boundary.
using System.Reflection;
using AfterHours;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using ExitGames.Client.Photon;

namespace RulesTests;

/// <summary>
/// Sits outside the "host" collection; its methods only pass literal numbers to the static rule
/// classes.
/// </summary>
public class PureRules
{
    [Fact]
    public void UseCustomKeepsVanillaUnlessEverythingAllowsAndTheRollIsUnderTheShare()
    {
        // Arguments follow the order share, roll, a flag, a count. The flag false, or a count of
        // 0, keeps vanilla even at share 100 and roll 0.
        Assert.False(SpawnPolicy.UseCustom(100, 0, false, 5));
        Assert.False(SpawnPolicy.UseCustom(100, 0, true, 0));
        // A share of 0 refuses even a roll of -1, and a share of 100 accepts a roll of 150, so the
        // two ends of the share decide regardless of the roll.
        Assert.False(SpawnPolicy.UseCustom(0, -1, true, 5));
        Assert.True(SpawnPolicy.UseCustom(100, 150, true, 1));
        // The roll must be strictly under the share: 29 against 30 passes, 30 does not.
        Assert.True(SpawnPolicy.UseCustom(30, 29, true, 1));
        Assert.False(SpawnPolicy.UseCustom(30, 30, true, 1));
    }

    /// <summary>
    /// The defaults sit 0.01 m past 2.4 with every cue calm: still, silent, unlit, empty-handed,
    /// crouched, gaze 1 and one player nearby. Each case below changes one argument from there.
    /// </summary>
    static bool D(int i, float d = 2.41f, float speed = 0, bool talking = false, bool light = false, bool carry = false,
        bool crouch = true, float gaze = 1, int nearby = 1) => EscapeRules.Detects(i, d, speed, talking, light, carry, crouch, gaze, nearby);

    [Fact]
    public void DetectsFollowsEachHideRuleBeyondTwoPointFourAndAlwaysWithin()
    {
        // One index per rule: EmptyHands 0, Quiet 13, Still 4, Dark 23, Crouch 3, Separate 5, FaceIt 8, Walk 29.
        foreach (var i in new[] { 0, 13, 4, 23, 3, 5, 8, 29 }) { Assert.False(D(i)); Assert.True(D(i, 2.4f)); }
        // Index 1 follows none of the eight listed hide rules, so it detects even with these calm
        // defaults.
        Assert.True(D(1));
        Assert.True(D(0, carry: true));
        // Under the Quiet rule, talking gives the player away, and so does any speed above 1.35:
        // 1.35 hides, 1.36 does not.
        Assert.True(D(13, talking: true)); Assert.False(D(13, speed: 1.35f)); Assert.True(D(13, speed: 1.36f));
        // Under the Still rule, 0.18 hides and 0.19 is seen.
        Assert.False(D(4, speed: .18f)); Assert.True(D(4, speed: .19f));
        Assert.True(D(23, light: true));
        Assert.True(D(3, crouch: false));
        Assert.True(D(5, nearby: 2));
        // FaceIt runs the opposite way from the speed rules: a gaze of 0.72 hides and 0.71 is
        // seen.
        Assert.False(D(8, gaze: .72f)); Assert.True(D(8, gaze: .71f));
        // Under the Walk rule, speeds up to 2.2 hide and 2.21 is seen.
        Assert.False(D(29, speed: 2.2f)); Assert.True(D(29, speed: 2.21f));
    }

    [Fact]
    public void ThreatPressureChaseAimAndSignature()
    {
        // Boundaries differ by index: 37 and 41 are pressured at 3.2, 0 is not at 3.19, 38 is not
        // at 6.99 and 40 is at 7.
        Assert.True(ThreatRules.Pressured(37, 3.2f)); Assert.False(ThreatRules.Pressured(0, 3.19f));
        Assert.False(ThreatRules.Pressured(38, 6.99f)); Assert.True(ThreatRules.Pressured(40, 7f));
        Assert.True(ThreatRules.Pressured(41, 3.2f));
        // A third argument above 6 multiplies by 1.12; at exactly 6 the base of 3.54 for first
        // argument 3 stands.
        Assert.Equal(3.54f * 1.12f, ThreatRules.ChaseSpeed(3, 1, 6.01f), 4);
        Assert.Equal(3.54f, ThreatRules.ChaseSpeed(3, 1, 6), 4);
        // With second argument 1, a first argument of 10 gives 4.8 and a first argument of 1 gives
        // 1.6.
        Assert.Equal(4.8f, ThreatRules.ChaseSpeed(10, 1, 0), 4);
        Assert.Equal(1.6f, ThreatRules.ChaseSpeed(1, 1, 0), 4);
        // A second argument of 2 scales the 3.54 base by 1.15, and 0 scales it by 0.04.
        Assert.Equal(3.54f * 1.15f, ThreatRules.ChaseSpeed(3, 2, 0), 4);
        Assert.Equal(3.54f * .04f, ThreatRules.ChaseSpeed(3, 0, 0), 4);
        // The boundary moves with the second argument: against 1 it lies between .87 and .89,
        // against .15 between .09 and .1.
        Assert.True(ThreatRules.TrackCloseAim(.87f, 1)); Assert.False(ThreatRules.TrackCloseAim(.89f, 1));
        Assert.True(ThreatRules.TrackCloseAim(.09f, .15f)); Assert.False(ThreatRules.TrackCloseAim(.1f, .15f));
        // With both flags true, the first argument must exceed 2.25. Second flag true and third
        // false passes at 0, and both false fails even at 10.
        Assert.False(ThreatRules.SignatureBeforeClose(2.25f, true, true));
        Assert.True(ThreatRules.SignatureBeforeClose(2.26f, true, true));
        Assert.True(ThreatRules.SignatureBeforeClose(0, true, false));
        Assert.False(ThreatRules.SignatureBeforeClose(10, false, false));
    }

    [Fact]
    public void HitWindowOpensTwiceForModeThreeOnceOtherwiseAndCatchesSkippedFrames()
    {
        // Mode 3 with third argument 0: a step from .1 to .16 opens the window and .45 to .5 does
        // not. A single step from .1 to .8 still hits, so a window passed over within one step is
        // caught.
        Assert.False(CloseCombatRules.HitWindow(0, 3, 0, .15f, .1f));
        Assert.True(CloseCombatRules.HitWindow(0, 3, 0, .16f, .1f));
        Assert.False(CloseCombatRules.HitWindow(0, 3, 0, .5f, .45f));
        Assert.True(CloseCombatRules.HitWindow(0, 3, 0, .8f, .1f));
        // Mode 3 opens a second time for third argument 1: .7 to .72 hits, .6 to .71 misses. It
        // does not open for 2, and mode 1 opens only for 0.
        Assert.False(CloseCombatRules.HitWindow(0, 3, 1, .71f, .6f));
        Assert.True(CloseCombatRules.HitWindow(0, 3, 1, .72f, .7f));
        Assert.False(CloseCombatRules.HitWindow(0, 3, 2, .8f, .75f));
        Assert.True(CloseCombatRules.HitWindow(0, 1, 0, .2f, .15f));
        Assert.False(CloseCombatRules.HitWindow(0, 1, 1, .2f, .15f));
    }

    [Fact]
    public void WatchedAmbushersAndLurkersHoldAndSpeedIsClamped()
    {
        // Indexes 8 and 22 hold at a gaze of .73 but not at .72. Neither index 8 with the second
        // argument true nor index 0 holds, even at .9.
        Assert.True(BehaviorRules.HoldsWhenWatched(8, false, .73f));
        Assert.True(BehaviorRules.HoldsWhenWatched(22, false, .73f));
        Assert.False(BehaviorRules.HoldsWhenWatched(8, false, .72f));
        Assert.False(BehaviorRules.HoldsWhenWatched(8, true, .9f));
        Assert.False(BehaviorRules.HoldsWhenWatched(0, false, .9f));
        // The held creature slows at the same gaze threshold.
        Assert.Equal(.18f * 1.054f, BehaviorRules.SpeedFactor(8, 1, false, .73f, 0), 4);
        // A held creature's factor is exactly 1 lower than an unheld one's: 0.18 × 1.054 against
        // 1.18 × 1.054.
        Assert.Equal(1.18f * 1.054f, BehaviorRules.SpeedFactor(8, 1, false, .72f, 0), 4);
        // A ready Charger at index 24 reaches 1.32 * 1.072 and is held to 1.35.
        Assert.Equal(1.35f, BehaviorRules.SpeedFactor(24, 0, false, 0, 0));
    }

    [Fact]
    public void SegmentDistanceAndCone()
    {
        // Arguments are the point, then the segment's two ends. A zero-length segment gives the
        // plain distance 5 from (3, 4). Points beyond either end measure to that end (3 and 1),
        // and a point above the middle measures straight down (2).
        Assert.Equal(5f, CombatRules.SegmentDistance(3, 4, 0, 0, 0, 0));
        Assert.Equal(3f, CombatRules.SegmentDistance(5, 0, 0, 0, 2, 0));
        Assert.Equal(1f, CombatRules.SegmentDistance(-1, 0, 0, 0, 2, 0));
        Assert.Equal(2f, CombatRules.SegmentDistance(1, 2, 0, 0, 2, 0));
        // A point 0.04 away passes even against the direction at threshold .9. A point 1 along the
        // direction passes with the last two arguments 1 and 1, but 1.01 fails with 1 and 0, so
        // the fifth argument bounds the reach inclusively.
        Assert.True(CombatRules.Cone(0, 0, 1, 0, 1, .9f));
        Assert.True(CombatRules.Cone(.04f, 0, -1, 0, 1, .9f));
        Assert.False(CombatRules.Cone(-1, 0, 1, 0, 2, 0));
        Assert.True(CombatRules.Cone(1, 0, 1, 0, 1, 1));
        Assert.False(CombatRules.Cone(1.01f, 0, 1, 0, 1, 0));
    }

    [Fact]
    public void CrossedCountsExactMomentsAndSpinEndsAtTwoTurns()
    {
        // Only true when the moment lies after the first time and at or before the second: .4 to
        // .5 crosses .5, while .5 to .6 does not, so each moment counts once.
        Assert.True(SpecialAttackRules.Crossed(.4f, .5f, .5f));
        Assert.False(SpecialAttackRules.Crossed(.5f, .6f, .5f));
        Assert.False(SpecialAttackRules.Crossed(.3f, .4f, .5f));
        Assert.False(SpecialAttackRules.Crossed(.51f, .6f, .5f));
        // The spin stops at 720 degrees, two turns, from 3.2 on, and gives 0 below zero; 2.4999
        // and 2.5 both give 619.2.
        Assert.Equal(720f, SpecialAttackRules.SpinDegrees(3.2f), 2);
        Assert.Equal(720f, SpecialAttackRules.SpinDegrees(9f), 2);
        Assert.Equal(0f, SpecialAttackRules.SpinDegrees(-1f), 4);
        Assert.Equal(619.2f, SpecialAttackRules.SpinDegrees(2.4999f), 1);
        Assert.Equal(619.2f, SpecialAttackRules.SpinDegrees(2.5f), 1);
    }

    [Fact]
    public void MaxActiveIsTwoOnlyForTheFourGroupCreatures()
    {
        // Exactly the indexes 5, 21, 26 and 35 allow two active, and every one of the 42 indexes
        // allows 1 or 2.
        Assert.Equal(new[] { 5, 21, 26, 35 }, Enumerable.Range(0, 42).Where(i => EncounterRules.MaxActive(i) == 2));
        Assert.All(Enumerable.Range(0, 42), i => Assert.InRange(EncounterRules.MaxActive(i), 1, 2));
    }

    [Fact]
    public void MimicIdentitiesIntentsAndClipUse()
    {
        // An identity is refused when the first two arguments are equal, the third flag is false,
        // either distance is 12 or less, or the last flag is true. 12.01 on both distances passes.
        Assert.True(MimicRules.SafeIdentity(2, 1, true, 12.01f, 12.01f, false));
        Assert.False(MimicRules.SafeIdentity(1, 1, true, 20, 20, false));
        Assert.False(MimicRules.SafeIdentity(2, 1, false, 20, 20, false));
        Assert.False(MimicRules.SafeIdentity(2, 1, true, 12, 20, false));
        Assert.False(MimicRules.SafeIdentity(2, 1, true, 20, 12, false));
        Assert.False(MimicRules.SafeIdentity(2, 1, true, 20, 20, true));
        // Only one assignment makes all three distinct; every seed must find it by moving earlier owners.
        for (var seed = 0; seed < 6; seed++)
            Assert.Equal(new[] { 3, 2, 1 }, MimicRules.AssignIdentities([[1, 2, 3], [1, 2, 2], [1]], seed));
        // When two mimics want the same single identity, the first gets 4 and the second gets -1.
        Assert.Equal(new[] { 4, -1 }, MimicRules.AssignIdentities([[4], [4]], 3));
        // "Don't help me" is classed as danger even though it contains help.
        Assert.Equal("danger", MimicRules.Intent("Don't help me"));
        Assert.Equal("help", MimicRules.Intent("help me carry this"));
        // Padding and case do not stop the reply phrase from matching, but one extra word, "soon",
        // makes it unknown.
        Assert.Equal("reply", MimicRules.Intent(" OK I will be there "));
        Assert.Equal("unknown", MimicRules.Intent("ok i will be there soon"));
        // The intent must equal the wanted one. The third argument passes at 5 and fails at 4.99
        // and 300, the fourth needs 35, the fifth must be 1 and the confidence at least .6. Each
        // case below breaks one condition.
        Assert.True(MimicRules.Usable("help", "help", 5, 35, 1, .6f));
        Assert.False(MimicRules.Usable("loot", "help", 5, 35, 1, .6f));
        Assert.False(MimicRules.Usable("help", "help", 4.99f, 35, 1, .6f));
        Assert.False(MimicRules.Usable("help", "help", 300, 35, 1, .6f));
        Assert.False(MimicRules.Usable("help", "help", 5, 34.99f, 1, .6f));
        Assert.False(MimicRules.Usable("help", "help", 5, 35, 2, .6f));
        Assert.False(MimicRules.Usable("help", "help", 5, 35, 1, .59f));
    }

    [Fact]
    public void LimbsAndBodyStayOnOrAboveTheFloorAndStrideRateIsClamped()
    {
        // In these cases results stay between .5 and 3: 30 along x with 1 gives 3, the slow and
        // the (3, 100, 4) inputs give .5, and the true flag gives 0.
        Assert.Equal(3f, Locomotion.StrideRate(new Vector3(30, 0, 0), 1, false));
        Assert.Equal(.5f, Locomotion.StrideRate(new Vector3(.05f, 0, 0), 0, false), 4);
        Assert.Equal(.5f, Locomotion.StrideRate(new Vector3(3, 100, 4), 10, false), 4);
        Assert.Equal(0f, Locomotion.StrideRate(new Vector3(5, 0, 0), 1, true));
        // A leg whose hip sits 1 above the foot pivot at the origin.
        var foot = new LimbDef { hip = [0, 1, 0], knee = [0, .5f, .1f], foot = [0, 0, 0], role = "foot" };
        foreach (var gait in new[] { "hop", "walk", "hover" })
        {
            var g = new GaitDef { gait = gait, period = 1, stride = .3f, lift = .2f, bob = .1f };
            // Checks 100 phases per gait, 0 to .99. The body never dips below 0, and foot height
            // plus body height stays above -1e-4, a margin for float rounding.
            for (var t = 0f; t < 1f; t += .01f)
            {
                var body = Locomotion.Body(g, t, 1).y;
                Locomotion.Limb(g, foot, t, 1, body, out var pivot, out _);
                Assert.True(body >= 0 && pivot.y + body >= -1e-4f, gait + " below the floor at " + t);
            }
        }
    }
}

/// <summary>
/// Runs with the other "host" classes, one at a time, because these tests change live Plugin
/// settings, rooms and the NavMesh.
/// </summary>
[Collection("host")]
public class HostRules
{
    public HostRules(Host host) { }

    /// <summary>
    /// Returns the creature's EnemySetup, found through Factory.Definitions by index; First throws
    /// for an index that has none.
    /// </summary>
    static EnemySetup Setup(int index) => Factory.Definitions.First(p => p.Value.index == index).Key;

    /// <summary>
    /// Sorted, so assertions ignore the order Pick returned.
    /// </summary>
    static IEnumerable<int> Indexes(List<EnemySetup> setups) => setups.Select(s => Factory.Definitions[s].index).Order();

    /// <summary>
    /// Calls SpawnChoicePatch.Prefix through reflection with the list in args. Reading args[0] back
    /// picks up a replaced list, because reflection copies a by-ref argument's final value into the
    /// array.
    /// </summary>
    static List<EnemySetup> Pick(params EnemySetup[] setups)
    {
        var args = new object[] { setups.ToList() };
        AccessTools.Method(typeof(SpawnChoicePatch), "Prefix").Invoke(null, args);
        return (List<EnemySetup>)args[0];
    }

    // Runs body with the host's settings put back afterwards.
    static void Settings(Action body)
    {
        // The values are copied into a tuple and a dictionary before body changes them.
        var saved = (Plugin.Share.Value, Plugin.PackEnabled.Value, Plugin.Memes.Value, Plugin.Enabled.ToDictionary(p => p.Key, p => p.Value.Value));
        // Every body starts from the same baseline: share 100, pack and memes on, every creature
        // enabled.
        try { Plugin.Share.Value = 100; Plugin.PackEnabled.Value = true; Plugin.Memes.Value = true; foreach (var e in Plugin.Enabled.Values) e.Value = true; body(); }
        finally
        {
            (Plugin.Share.Value, Plugin.PackEnabled.Value, Plugin.Memes.Value) = (saved.Item1, saved.Item2, saved.Item3);
            foreach (var p in saved.Item4) Plugin.Enabled[p.Key].Value = p.Value;
        }
    }

    [Fact]
    public void MaskFollowsPackMemesAndTogglesAndIsEnabledStaysInsideBitsZeroTo62()
    {
        Settings(() =>
        {
            // All 42 roster bits, 0 to 41, are set.
            Assert.Equal((1L << 42) - 1, Plugin.Mask);
            var plain = Assets.Roster.First(d => !d.meme).index;
            Plugin.Enabled[plain].Value = false; Plugin.Memes.Value = false;
            // With memes off and one plain creature off, exactly the other non-meme bits remain.
            Assert.Equal(Assets.Roster.Where(d => !d.meme && d.index != plain).Aggregate(0L, (m, d) => m | 1L << d.index), Plugin.Mask);
            Assert.False(Plugin.IsEnabled(plain));
            Plugin.PackEnabled.Value = false;
            // Turning the pack off clears the whole mask, whatever the toggles say.
            Assert.Equal(0L, Plugin.Mask);
            // A client reads the host's mask; with every bit set only the bounds can refuse an index.
            PhotonNetwork.CreateRoom("rules");
            try
            {
                PhotonNetwork.SetMasterClient(PhotonNetwork.AddRemotePlayer("host"));
                // -1 sets all 64 bits, so only the index bounds can refuse: 62 passes, 63 and -1
                // do not.
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "ah.mask64", -1L } });
                Assert.True(Plugin.IsEnabled(62));
                Assert.False(Plugin.IsEnabled(63));
                Assert.False(Plugin.IsEnabled(-1));
            }
            finally { PhotonNetwork.LeaveRoom(); }
        });
    }

    [Fact]
    public void SpawnChoiceWithoutLiveCreatures()
    {
        Settings(() =>
        {
            // A native difficulty-1 setup rather than one of the plug-in's.
            var vanilla = EnemyDirector.instance.enemiesDifficulty1.First(s => !Factory.IsOurs(s));
            Plugin.Enabled[1].Value = false;
            // At share 100 the vanilla entry is dropped and disabled creature 1 is skipped,
            // leaving creature 0.
            Assert.Equal(new[] { Setup(0) }, Pick(vanilla, Setup(0), Setup(1)));
            // No eligible entry in the slot's list: every enabled creature below its cap, any tier.
            Assert.Equal(Enumerable.Range(0, 42).Where(i => i != 1), Indexes(Pick(vanilla, Setup(1))));
            Plugin.Share.Value = 0;
            // At share 0, a list that holds a vanilla entry keeps only that entry.
            Assert.Equal(new[] { vanilla }, Pick(vanilla, Setup(0)));
            // At share 0, a list of only plug-in creatures is replaced by vanilla setups. These
            // include the one above and contain no plug-in entries and no duplicates.
            var merged = Pick(Setup(0));
            Assert.Contains(vanilla, merged);
            Assert.DoesNotContain(merged, Factory.IsOurs);
            Assert.Equal(merged.Count, merged.Distinct().Count());
        });
    }

    // Runs body on a 20 m square of NavMesh around the origin, the level's mesh put back afterwards.
    static void OnFloor(Action body)
    {
        // Keeps the level's NavMesh so the finally block can put it back.
        var saved = NavMesh.CalculateTriangulation();
        // Two triangles cover the square from -10 to 10 on x and z.
        try { NavMesh.SetTriangles([new(-10, 0, -10), new(10, 0, -10), new(10, 0, 10), new(-10, 0, 10)], [0, 1, 2, 0, 2, 3]); body(); }
        finally { NavMesh.SetTriangles(saved.vertices, saved.indices); }
    }

    [Fact]
    public void SpawnChoiceDropsCreaturesAtTheirCapFallsBackAcrossTiersAndIgnoresCapsWhenAllAreAtIt()
    {
        Settings(() => OnFloor(() =>
        {
            // The first spawned object is the parent, kept for cleanup.
            var parent = REPOLib.Modules.Enemies.SpawnEnemy(Setup(0), Vector3.zero, Quaternion.identity).First();
            try
            {
                parent.DespawnedTimerSet(0.05f, false);
                PlayerLoop.Run(1f);
                // After a second of frames, creature 0 is live and in combat, so it counts toward
                // its cap.
                Assert.Contains(CreatureBrain.Live, b => b && b.index == 0 && b.IsCombat);
                // Creature 0 is at its cap of 1 and gives way to creature 3 in the same list.
                Assert.Equal(new[] { Setup(3) }, Pick(Setup(0), Setup(3)));
                // When only the capped creature is listed, every other index from 1 to 41 is
                // offered, across tiers.
                Assert.Equal(Enumerable.Range(1, 41), Indexes(Pick(Setup(0))));
                foreach (var e in Plugin.Enabled) e.Value.Value = e.Key == 0;
                // With creature 0 the only one enabled, the cap is ignored and creature 0 is still
                // chosen.
                Assert.Equal(new[] { Setup(0) }, Pick(Setup(0)));
            }
            finally
            {
                // Removes the parent from the director's list before calling Destroy. Unity
                // carries out Destroy at the end of the frame, and the step lets that happen.
                EnemyDirector.instance.enemiesSpawned.Remove(parent);
                UnityEngine.Object.Destroy(parent.gameObject);
                PlayerLoop.Run(PlayerLoop.Step);
            }
        }));
    }

    static string Wave(short channels = 1, short bits = 16, bool junk = false, int size = 4)
    {
        var path = Path.GetTempFileName();
        using var w = new BinaryWriter(File.Create(path));
        // Writes a minimal RIFF WAVE: PCM format 1 at 16000 Hz, with byte rate and block align
        // derived from channels and bits (32000 and 2 for 16-bit mono).
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write(channels); w.Write(16000);
        w.Write(16000 * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        // The junk chunk declares 3 bytes and writes a fourth as the pad byte RIFF requires after
        // an odd-sized chunk, so a reader must skip 4.
        if (junk) { w.Write("junk"u8); w.Write(3); w.Write(new byte[] { 1, 2, 3, 0 }); }
        // A declared data size of 4 covers the two samples written, 16384 and -32768, which read
        // back as .5 and -1 after dividing by 32768.
        w.Write("data"u8); w.Write(size); w.Write((short)16384); w.Write(short.MinValue);
        return path;
    }

    /// <summary>
    /// The temp file is deleted even when ReadWave throws.
    /// </summary>
    static AudioClip Read(string path) { try { return Assets.ReadWave(path); } finally { File.Delete(path); } }

    [Fact]
    public void ReadWaveSkipsPaddedOddChunksAndRefusesBadSizesAndNonMonoPcm16()
    {
        var clip = Read(Wave(junk: true));
        var samples = new float[2]; clip.GetData(samples, 0);
        Assert.Equal((2, 16000), (clip.samples, clip.frequency));
        Assert.Equal(new[] { .5f, -1f }, samples);
        // A declared size of 1000 exceeds the four bytes present; two channels or 8 bits are
        // refused as well.
        Assert.Throws<InvalidDataException>(() => Read(Wave(size: 1000)));
        Assert.Throws<InvalidDataException>(() => Read(Wave(channels: 2)));
        Assert.Throws<InvalidDataException>(() => Read(Wave(bits: 8)));
    }

    [Fact]
    public void LoadRefusesACatalogThatIsNot42DistinctCreaturesOrHasATellBelowOne()
    {
        // Load replaces the roster and root, so both are saved here and restored in finally.
        var (roster, root) = (Assets.Roster, Assets.Root);
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "assets"));
        Exception Load(int count, string last = null, string tell = "1")
        {
            // Each entry gets id c<i>, index i and tell 1. The first entry takes the given tell,
            // and last, when given, replaces the final id to create a duplicate.
            var entries = Enumerable.Range(0, count).Select(i =>
                $"{{\"id\":\"{(i == count - 1 && last != null ? last : "c" + i)}\",\"index\":{i},\"tell\":{(i == 0 ? tell : "1")}}}");
            File.WriteAllText(Path.Combine(dir, "assets", "catalog.json"), "[" + string.Join(",", entries) + "]");
            return Record.Exception(() => Assets.Load(dir));
        }
        try
        {
            // 41 entries fail the distinct-count check, and so do 42 entries whose final id
            // repeats c0.
            Assert.Contains("42 distinct", Assert.IsType<InvalidDataException>(Load(41)).Message);
            Assert.Contains("42 distinct", Assert.IsType<InvalidDataException>(Load(42, last: "c0")).Message);
            // A tell of .99 is refused, with the offending id as the whole message.
            Assert.Equal("c0", Assert.IsType<InvalidDataException>(Load(42, tell: "0.99")).Message);
            // A tell of exactly 1 passes; loading goes on to the (absent) model files.
            Assert.IsType<DirectoryNotFoundException>(Load(42));
        }
        finally { (Assets.Roster, Assets.Root) = (roster, root); Directory.Delete(dir, true); }
    }

    [Fact]
    public void RouteGoesStraightWithinOnePointSixOfTheGoal()
    {
        OnFloor(() =>
        {
            var g = new GaitDef { route = "orbit", period = 1 };
            var near = new Vector3(1.59f, 0, 0); var far = new Vector3(1.61f, 0, 0);
            // A goal 1.59 from the start comes back unchanged. A goal 1.61 away gets a route point
            // that lies 1.25 from the goal.
            Assert.Equal(near, Locomotion.Route(g, Vector3.zero, near, MathF.PI, 0));
            Assert.Equal(1.25f, Vector3.Distance(far, Locomotion.Route(g, Vector3.zero, far, MathF.PI, 0)), 2);
        });
    }

    /// <summary>
    /// Lets the test call the private filter callback directly with sample arrays it builds.
    /// </summary>
    static readonly MethodInfo Filter = typeof(VoiceTap).GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.NonPublic)!;
    // Feeds samples at 16 kHz in blocks of 0.1 s.
    static void Feed(VoiceTap tap, int samples, bool loud)
    {
        // Splits the count into 1600-sample blocks (0.1 s at 16 kHz), the last one shorter. Quiet
        // blocks stay zero, loud ones hold a 0.3-amplitude sine, and all are passed as one
        // channel.
        for (var left = samples; left > 0; left -= 1600)
        {
            var block = new float[Math.Min(1600, left)];
            if (loud) for (var i = 0; i < block.Length; i++) block[i] = .3f * MathF.Sin(i * .17f);
            Filter.Invoke(tap, [block, 1]);
        }
    }

    [Fact]
    public void VoiceTapCutsSnippetsAtAPauseDropsOverlongOnesAndOnlyListensWhileAllowed()
    {
        var go = new GameObject("voice");
        try
        {
            var tap = go.AddComponent<VoiceTap>(); tap.Initialize(null, 16000);
            // Before SetAllowed(true), a second of speech followed by a full 4800-sample pause
            // produces nothing.
            Feed(tap, 16000, true); Feed(tap, 4800, false);
            Assert.False(tap.Take(out _));
            tap.SetAllowed(true);
            // 4799 silent samples are one short of the pause; the 4800th completes it.
            Feed(tap, 16000, true); Feed(tap, 4799, false);
            Assert.False(tap.Take(out _));
            Feed(tap, 1, false);
            // One second kept, trailing silence trimmed to 800 samples.
            Assert.True(tap.Take(out var snippet));
            // The snippet holds 16000 speech samples plus the 800 samples kept from the silence.
            Assert.Equal(16800, snippet!.Length);
            Feed(tap, 16000, true); Feed(tap, 4800, false);
            // Turning listening off and back on drops the snippet the pause had just finished.
            tap.SetAllowed(false); tap.SetAllowed(true);
            Assert.False(tap.Take(out _));
            // 97600 loud samples, 6.1 s, are dropped as overlong when the pause ends.
            Feed(tap, 97600, true); Feed(tap, 4800, false);
            Assert.False(tap.Take(out _));
            // The pause clears the abandoned take, so the next one is kept.
            Feed(tap, 16000, true); Feed(tap, 4800, false);
            Assert.True(tap.Take(out _));
        }
        finally { UnityEngine.Object.Destroy(go); PlayerLoop.Run(PlayerLoop.Step); }
    }
}
