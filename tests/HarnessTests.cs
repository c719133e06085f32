// Job 12: the plug-in's own harness, started through the example as a player starts the game with its flags.
using System.Diagnostics;
using System.Text.Json;
using Xunit;

public class HarnessTests
{
    [Fact]
    public async Task Quick_harness_runs_to_its_end_passes_every_case_writes_its_results_and_saves_nothing()
    {
        // The tests build the example beside them: tests/bin/<Configuration>/net10.0 -> example/bin/<Configuration>/net10.0.
        var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var folder = Path.Combine(here.Parent!.Parent!.Parent!.Parent!.FullName, "example", "bin", here.Parent.Name, here.Name);
        var results = Path.Combine(folder, "test-results");
        if (Directory.Exists(results)) Directory.Delete(results, true);
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "Example.dll --afterhours-test --afterhours-quick")
        { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        using var run = Process.Start(start)!;
        var output = run.StandardOutput.ReadToEndAsync(); var errors = run.StandardError.ReadToEndAsync();
        using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        try { await run.WaitForExitAsync(limit.Token); } catch (OperationCanceledException) { run.Kill(true); Assert.Fail("The harness did not end within 5 minutes."); }
        Assert.True(run.ExitCode == 0, await errors);
        var lines = File.ReadAllLines(Path.Combine(results, "integration.txt"));
        Assert.DoesNotContain(lines, l => l.Contains("FAIL"));
        foreach (var name in new[] { "Triplicate", "Projector Eye", "Venetian Blind" }) Assert.Contains(lines, l => l.StartsWith("PASS " + name + ": attack timeline executed"));
        Assert.Contains("Completed native enemy integration cases.", lines);
        Assert.True(File.Exists(Path.Combine(results, "registration.txt")));
        Assert.False(File.Exists(Path.Combine(results, "failure.txt")));
        // A tile per creature and loot item, the sheet, the icon, the settings page and the in-game shot.
        IEnumerable<string> Tiles(string file, string prefix) => JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "assets", file))).RootElement.EnumerateArray().Select(e => prefix + e.GetProperty("id").GetString() + ".png");
        foreach (var png in Tiles("catalog.json", "").Concat(Tiles("loot.json", "loot_")).Concat(new[] { "roster.png", "icon.png", "settings-menu.png", "triplicate-ingame.png" }))
            Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, File.ReadAllBytes(Path.Combine(results, png)).Take(8));
        // The game stand-in prints every save; the plug-in's TestSaveGuard skips them while its harness runs.
        Assert.DoesNotContain("Game saved", await output);
    }
}
