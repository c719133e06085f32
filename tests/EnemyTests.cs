// Jobs 2 to 6: registration, spawn selection, diagnostics and a creature fighting on a played floor.
using System.Reflection;
using AfterHours;
using BepInEx;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

/// <summary>
/// Joining the "host" collection gives these tests the single Host fixture, so the plug-in is
/// loaded and the game booted once before the first of them runs.
/// </summary>
[Collection("host")]
public class EnemyTests
{
    /// <summary>
    /// Reads the director's private list that AmountSetup fills with the floor's picks; the
    /// null-forgiving casts make a missing field throw here instead of yielding null.
    /// </summary>
    static List<EnemySetup> Picked(EnemyDirector d) => (List<EnemySetup>)typeof(EnemyDirector).GetField("enemyListCurrent", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(d)!;

    // Each played floor makes a new EnemyDirector whose Start registers again.
    static EnemyDirector Floor() { GameHost.PlayLevel(); PlayerLoop.Run(.2f); return EnemyDirector.instance; }

    [Fact]
    public void Registration_puts_each_creature_in_its_tier_once_however_often_a_director_starts()
    {
        var director = Floor();
        // A second Start on the same director must not add any setup again, or the Single check
        // below finds duplicates in the tier list.
        typeof(EnemyDirector).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(director, null);
        Assert.Equal(42, Factory.Definitions.Count);
        foreach (var (setup, d) in Factory.Definitions)
        {
            // Single with a predicate demands exactly one matching entry in the tier's list, so
            // both a missing and a repeated registration fail.
            Assert.Single(Factory.List(director, d.tier), s => s == setup);
            Assert.Contains(setup, Enemies.RegisteredEnemies);
            // The minimum spawn time baked into the first spawn prefab's EnemyParent must equal
            // the rule's value for this creature's index and tier.
            Assert.Equal(EncounterRules.SpawnMin(d.index, d.tier), ((PrefabRef)setup.spawnObjects[0]).Prefab.GetComponent<EnemyParent>().SpawnedTimeMin);
        }
    }

    [Fact]
    public void Selection_follows_the_share_and_the_roster_and_the_report_follows_the_selection()
    {
        var director = Floor();
        try
        {
            // At a share of 100 every slot the selection fills must hold one of the plug-in's
            // setups.
            Plugin.Share.Value = 100;
            director.AmountSetup();
            Assert.All(Picked(director), s => Assert.True(Factory.IsOurs(s)));
            // Only creature 0 (tier 1) enabled: tier 2 and 3 slots fall back across tiers to it.
            foreach (var d in Assets.Roster) Plugin.Enabled[d.index].Value = d.index == 0;
            // AmountSetup runs again after the roster change, so the list reflects only the one
            // enabled creature.
            director.AmountSetup();
            Assert.All(Picked(director), s => Assert.True(Factory.TryDefinition(s, out var d) && d.index == 0));
            // The status report lands under the BepInEx root, which Host points at its temporary
            // folder.
            var status = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "AfterHours-spawn-status.txt"));
            Assert.Contains("Registered definitions: 42", status);
            // The trailing newline proves the enabled roster line ends right after the one name,
            // with no others listed.
            Assert.Contains("Enabled roster: " + Assets.Roster[0].name + "\n", status);
            Assert.Contains("Selected floor roster: Enemy - AH - " + Assets.Roster[0].name, status);
            Assert.Contains("SPAWN PICK: share=100%; pool=After Hours; candidates=1; capsApplied=True; crossTier=True", Host.Log);
            // At a share of 0 the selection must fall back entirely to setups that are not the
            // plug-in's.
            Plugin.Share.Value = 0;
            director.AmountSetup();
            Assert.All(Picked(director), s => Assert.False(Factory.IsOurs(s)));
        }
        finally { Plugin.Share.Value = 42; foreach (var d in Assets.Roster) Plugin.Enabled[d.index].Value = true; }
    }

    [Fact]
    public void A_spawned_creature_notices_attacks_and_damages_the_player_then_dies_into_debris()
    {
        // With the share at 0 the floor spawns none of these creatures itself, so only the one
        // spawned by hand acts.
        Plugin.Share.Value = 0;
        try
        {
            Floor();
            var player = PlayerAvatar.instance;
            var def = Assets.Roster[4];
            var brain = Host.Spawn(def.index, player.transform.position + Vector3.forward * 2f);
            // The rig counts as posed once its local rotation leaves identity while the phase is
            // non-zero.
            var rest = Quaternion.identity; var posed = false;
            // Up to 1200 frames run, stopping on the first frame health drops below 100.
            for (int i = 0; i < 60 * 20 && player.playerHealth.health == 100; i++)
            {
                PlayerLoop.Frame();
                posed |= brain.Rig && brain.Phase != 0 && brain.Rig.transform.localRotation != rest;
            }
            // Expected health is 100 minus the rounded scaled damage; for damage 20 and a
            // multiplier of 1.5 that is 100 minus 30, so 70.
            Assert.Equal(100 - Mathf.RoundToInt(def.damage * Plugin.Damage.Value), player.playerHealth.health);
            Assert.True(posed, "the rig took an attack pose");
            var log = Host.Log;
            foreach (var e in new[] { "spawn active", "target noticed", "attack begin", "damage=" + Mathf.RoundToInt(def.damage * Plugin.Damage.Value) })
                Assert.Contains("CREATURE " + def.name + ": " + e, log);
            // Its signature hit afflicts the local player: vignette and desaturation while it lasts.
            PlayerLoop.Frame();
            Assert.True(PostProcessing.Instance.vignetteIntensity > 0 && PostProcessing.Instance.saturation < 0);
            // A wall on layer Default between them blocks its sight, so it loses the player and searches.
            Vector3 eye = brain.Enemy.CenterTransform.position, target = player.PlayerVisionTarget.VisionTransform.position;
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The wall sits midway on the sight line, turned to face along it, so the ray from eye
            // to target must cross it.
            wall.transform.position = (eye + target) / 2; wall.transform.rotation = Quaternion.LookRotation(target - eye);
            wall.transform.localScale = new Vector3(4, 4, .2f);
            // Split yields one more piece than there are matches, so a later larger count means a
            // new escape was logged.
            int seen = log.Split("target escaped").Length;
            // Up to 300 frames run, ending as soon as the brain drops its target.
            for (int k = 0; k < 300 && brain.Target; k++) PlayerLoop.Frame();
            Assert.False(brain.Visible(player));
            Assert.True(Host.Log.Split("target escaped").Length > seen);
            Object.Destroy(wall);
            brain.Enemy.Health.Hurt(10000, Vector3.forward);
            log = Host.Log;
            // LastIndexOf takes the latest hurt and death lines, so the hurt entry must come
            // before the death.
            int hurt = log.LastIndexOf("CREATURE " + def.name + ": hurt; health="), death = log.LastIndexOf("CREATURE " + def.name + ": death");
            Assert.True(hurt >= 0 && hurt < death);
            Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "After Hours debris");
            Assert.False(brain.Parent.Spawned);
            // After 3.5 seconds both the debris and the affliction's post-processing must be gone.
            PlayerLoop.Run(3.5f);
            Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "After Hours debris");
            Assert.True(PostProcessing.Instance.vignetteIntensity == 0 && PostProcessing.Instance.saturation == 0);
        }
        finally { Plugin.Share.Value = 42; }
    }

    [Fact]
    public void A_bomb_attack_draws_its_bombs_as_spheres_and_their_debris_as_cubes_in_reused_slots()
    {
        Plugin.Share.Value = 0;
        try
        {
            Floor();
            // Creature 12 is spawned four units ahead of the player.
            var brain = Host.Spawn(12, PlayerAvatar.instance.transform.position + Vector3.forward * 4f);
            // Debris fragments are the 0.08 cubes; bombs, fuses and trails are spheres.
            var fragment = Vector3.one * .08f;
            bool debris = false, bombAfterDebris = false;
            for (int i = 0; i < 60 * 20 && !bombAfterDebris; i++)
            {
                PlayerLoop.Frame();
                var motes = brain.GetComponentsInChildren<Transform>().Where(t => t.name == "After Hours material particle").ToArray();
                // Each mote's mesh must match its size: cube for the fragment scale, sphere
                // otherwise.
                foreach (var m in motes) Assert.Equal(m.localScale == fragment ? "Cube" : "Sphere", m.GetComponent<MeshFilter>().sharedMesh.name);
                // This is evaluated before debris is updated, so it only turns true when a sphere
                // appears on a frame after debris was seen, showing the slots are reused.
                bombAfterDebris |= debris && motes.Any(m => m.localScale != fragment);
                debris |= motes.Any(m => m.localScale == fragment);
            }
            Assert.True(bombAfterDebris);
        }
        finally { Plugin.Share.Value = 42; }
    }
}
