// One booted host for all tests: the plug-in keeps its state in statics (Assets.Load throws when run
// twice, Harmony patches are process-wide), so it is loaded once, as the mod loader loads it.
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Host
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "afterhours-tests-" + Environment.ProcessId);
    public static string Config => Path.Combine(Root, "config", "ralvedor.afterhours.cfg");
    public static string Log => File.ReadAllText(Path.Combine(Root, "AfterHours-diagnostics.log"));

    // A creature spawned through REPOLib as the level spawns it, its despawned wait cut short.
    internal static AfterHours.CreatureBrain Spawn(int index, Vector3 at)
    {
        var parent = REPOLib.Modules.Enemies.SpawnEnemy(AfterHours.Factory.Definitions.First(p => p.Value.index == index).Key, at, Quaternion.identity).Single();
        parent.DespawnedTimerSet(.05f, false);
        return parent.GetComponentInChildren<AfterHours.CreatureBrain>(true);
    }

    public Host()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Config)!);
        // A value edited in the .cfg before the start is the one the plug-in must read.
        File.WriteAllText(Config, "[Host - General]\nSpawn share percent = 42\n");
        Paths.BepInExRootPath = Root;
        BepInEx.Bootstrap.Chainloader.LoadPlugin(typeof(AfterHours.Plugin));
        GameHost.Boot();
        PlayerLoop.Run(1);
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<Host> { }
