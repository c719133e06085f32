// The start: plays the host's part and no more. It sets the BepInEx root, loads the plug-in as the
// mod loader does, boots the game's persistent objects and main menu, and runs the frame loop. Its
// own arguments are the game's command line, so the plug-in's harness flags pass straight through.
using BepInEx;
using UnityEngine;

Paths.BepInExRootPath = Path.Combine(AppContext.BaseDirectory, "BepInEx");
BepInEx.Bootstrap.Chainloader.LoadPlugin(typeof(AfterHours.Plugin));
GameHost.Boot();
if (args.Contains("--afterhours-test"))
{
    // The harness drives the run from the menu and quits when it is done; an hour of simulated
    // time bounds a harness that never ends.
    PlayerLoop.Run(3600);
    if (!PlayerLoop.Quit) { Console.Error.WriteLine("The harness did not finish."); return 1; }
    return 0;
}
// One singleplayer floor for a fixed stretch of simulated time.
PlayerLoop.Run(2);
GameHost.PlayLevel();
PlayerLoop.Run(90);
Application.Quit();
return 0;
