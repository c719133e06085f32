// Job 1: the mod loader's load of the plug-in, through the stand-in loader and the game's boot.
using AfterHours;
using UnityEngine;
using Xunit;

[Collection("host")]
public class LoadTests
{
    [Fact]
    public void Load_binds_every_setting_reads_the_edited_cfg_and_attaches_the_runtime_once()
    {
        Assert.True(Plugin.Ready);
        Assert.Equal(42, Assets.Roster.Length);
        Assert.Equal(16, LootFactory.Definitions.Length);
        var cfg = File.ReadAllText(Host.Config);
        foreach (var key in new[] { "Enable pack", "Enable meme creatures", "Spawn share percent", "Damage multiplier", "Creature volume", "Enable random effects", "Enable logging" }.Concat(Assets.Roster.Select(d => d.name)))
            Assert.Contains(key + " = ", cfg);
        // The fixture wrote 42 into the .cfg before the start; the default is 35.
        Assert.Equal(42, Plugin.Share.Value);
        Assert.Contains("Spawn share percent = 42", cfg);
        // GameManager.Awake and MenuPageMain.Start both reach EnsureRuntime; one runtime results.
        Assert.Single(Object.FindObjectsOfType<AfterHoursRuntime>());
        Assert.Single(Object.FindObjectsOfType<MimicVoiceBank>());
    }
}
