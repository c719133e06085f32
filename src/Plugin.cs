/*
 * Loads the creature pack, binds its settings and applies every Harmony patch in the assembly,
 * then keeps host and client lobby state in step through Photon custom properties. Awake must
 * succeed before anything else acts, because most entry points return early until Ready is set. A
 * persistent runtime object is created after the game manager or main menu starts, and its Update
 * drives a once-per-second Tick that advertises this client's version and publishes the host's
 * roster mask and damage to the room. Clients read those room values back through Mask and
 * DamageScale. On the host, the enemy-picking prefix uses the mask and per-creature caps to
 * replace the level's enemy list with either After Hours creatures or vanilla ones.
 */
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using System.IO;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using System.Linq;
using UnityEngine.AI;
using System.Collections.Generic;
using BepInEx.Configuration;
using System;


namespace AfterHours;

[BepInPlugin("ralvedor.afterhours", "After Hours", "1.1.10")]
[BepInDependency("REPOLib", "4.2.0")]
[BepInDependency("nickklmao.menulib", "2.5.4")]
[BepInDependency("nickklmao.repoconfig", "1.2.6")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "ralvedor.afterhours";
    /// <summary>
    /// Compared against each player's "ah.version" property, so any mismatch makes AllPeersReady
    /// false.
    /// </summary>
    internal const string NetworkVersion = "1.1.10";
    internal static Plugin Instance; internal static ManualLogSource Log; internal static string DirectoryPath;
    /// <summary>
    /// True offline as well as for the master client, so singleplayer takes every host path.
    /// </summary>
    internal static bool Host => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    // True when every player in the Photon room advertises the same
    // NetworkVersion. In singleplayer this is trivially true.
    internal static bool AllPeersReady => !PhotonNetwork.InRoom
        || PhotonNetwork.PlayerList.All(p => p.CustomProperties["ah.version"] is string v
                                             && v == NetworkVersion);

    /// <summary>
    /// One bit per roster index. Example: index 0 enabled and non-meme, index 3 enabled but a meme;
    /// with memes off the result is 1, and with memes on it is 1|8 = 9.
    /// </summary>
    internal static long Mask
    {
        get
        {
            // A client uses the host's published mask when the room holds one as a long, and
            // otherwise falls back to its own settings.
            if (!Host && PhotonNetwork.CurrentRoom?.CustomProperties["ah.mask64"] is long remote) return remote;
            if (!PackEnabled.Value) return 0;
            long result = 0; foreach (var c in Assets.Roster) if (Enabled[c.index].Value && (!c.meme || Memes.Value)) result |= 1L << c.index; return result;
        }
    }
    /// <summary>
    /// Only indexes 0 to 62 can test true; any other index is false whatever the mask holds.
    /// </summary>
    internal static bool IsEnabled(int index) => index >= 0 && index < 63 && (Mask & (1L << index)) != 0;
    internal static ConfigEntry<bool> PackEnabled, Memes, DiagnosticsEnabled, LootEffects;
    internal static ConfigEntry<int> Share; internal static ConfigEntry<float> Damage, Volume;
    /// <summary>
    /// Keyed by roster index; Mask reads an entry for every roster creature, so each one must be
    /// bound in Awake first.
    /// </summary>
    internal static readonly Dictionary<int, ConfigEntry<bool>> Enabled = [];
    /// <summary>
    /// The host uses its own setting. A client uses the room's published float if there is one, and
    /// otherwise its own local value.
    /// </summary>
    internal static float DamageScale => Host ? Damage.Value : PhotonNetwork.CurrentRoom?.CustomProperties["ah.damage"] is float remote ? remote : Damage.Value;
    internal static bool Ready;
    /// <summary>
    /// Previous Tick's host and room state, kept so Tick reacts only to transitions.
    /// </summary>
    static bool wasHost;
    static bool wasInRoom;
    static float poll;
    /// <summary>
    /// Advertise does nothing until this runtime component exists.
    /// </summary>
    static AfterHoursRuntime runtime;

    /// <summary>
    /// Assets load before the roster settings are bound, because the binding loop walks
    /// Assets.Roster. Any exception leaves Ready false, which disables the runtime, the patches'
    /// work and publishing.
    /// </summary>
    void Awake()
    {
        Instance = this;
        Log = Logger;
        DirectoryPath = Path.GetDirectoryName(Info.Location);
        try
        {
            Assets.Load(DirectoryPath);
            Assets.LoadLoot();
            PackEnabled = Config.Bind("Host - General", "Enable pack", true, "Host authority. Disabling retires active After Hours creatures and removes future spawns.");
            Memes = Config.Bind("Host - General", "Enable meme creatures", true, "Master switch for all meme-inspired creatures; individual toggles still apply.");
            Share = Config.Bind("Host - General", "Spawn share percent", 35, new ConfigDescription("Host selection for the NEXT combat floor: 0 = vanilla only; 100 = enabled After Hours creatures only. Intermediate values are a per-slot chance. Requires at least one enabled creature. Every player must install the pack; handshake warnings never override this setting. Does not add enemy slots.", new AcceptableValueRange<int>(0, 100)));
            Damage = Config.Bind("Host - General", "Damage multiplier", 1f, new ConfigDescription("Damage of After Hours attacks. Host controls this for the lobby.", new AcceptableValueRange<float>(.25f, 2f)));
            Volume = Config.Bind("Local - Audio", "Creature volume", .7f, new ConfigDescription("Local spatial creature audio volume.", new AcceptableValueRange<float>(0, 1)));
            OfflineSpeech.Root = Path.Combine(DirectoryPath, "voice-runtime");
            LootEffects = Config.Bind("Host - Loot", "Enable random effects", true, "Host: enables warned, temporary effects on 8 of 16 new valuables. Their sale values remain native.");
            DiagnosticsEnabled = Config.Bind("Local - Diagnostics", "Enable logging", true, "Record selections, peer versions, spawn success/retries, deaths, and active enemies. Writes BepInEx/AfterHours-diagnostics.log and AfterHours-spawn-status.txt. Does not change gameplay.");
            foreach (var c in Assets.Roster) Enabled[c.index] = Config.Bind(c.meme ? "Host - Meme roster" : "Host - Monster roster", c.name, true, c.mechanic + " Counter: " + c.counter);
            // Any setting change re-advertises the version, and on the host republishes the mask
            // and damage so clients see the new values.
            Config.SettingChanged += (_, __) => { Advertise(); if (Host) Publish(); };
            new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
            Menus.Initialize();
            Ready = true;
            Logger.LogInfo("Loaded 42 creature models, 16 loot models, and 384 sound cues. Target: R.E.P.O. v0.4.4.3.");
        }
        catch (Exception e) { Logger.LogError("After Hours could not initialize: " + e); }
    }
    /// <summary>
    /// Unity's bool test treats a destroyed runtime as missing, so repeated calls create only one
    /// live object. DontDestroyOnLoad keeps it across scene loads.
    /// </summary>
    internal static void EnsureRuntime()
    {
        if (!Ready || runtime) return;
        var host = new GameObject("After Hours Runtime"); DontDestroyOnLoad(host);
        runtime = host.AddComponent<AfterHoursRuntime>();
        host.AddComponent<MimicVoiceBank>();
        Log.LogInfo("Runtime attached after scene initialization; networking and voice updates active.");
        // The test component is added only when the process was started with this flag.
        if (Environment.GetCommandLineArgs().Contains("--afterhours-test")) { host.AddComponent<RuntimeTests>(); Log.LogInfo("Test harness created after scene initialization."); }
    }
    /// <summary>
    /// Throttled with unscaled time, so polling continues once per second even while the game's
    /// time scale is zero.
    /// </summary>
    internal static void Tick()
    {
        if (!Ready || Time.unscaledTime < poll) return;
        poll = Time.unscaledTime + 1;
        var room = PhotonNetwork.InRoom;
        var host = Host;
        Advertise();
        // Publishes only on entering a room as host or on becoming master client; later changes
        // are published by the SettingChanged handler.
        if (room && host && (!wasInRoom || !wasHost)) Publish();
        // wasHost is true while offline, because Host is true outside a room, so joining someone
        // else's room logs this once.
        if (room && !host && wasHost) Log.LogInfo("Joined as client: the host's roster controls spawns.");
        wasInRoom = room;
        wasHost = host;
        SpawnDiagnostics.Check(false);
    }
    internal static void Advertise()
    {
        if (!runtime) return;
        var local = PhotonNetwork.LocalPlayer;
        // Sets the property only when it differs, which avoids resending it on every one-second
        // poll.
        if (local != null && local.CustomProperties["ah.version"] as string != NetworkVersion)
            local.SetCustomProperties(new Hashtable { { "ah.version", NetworkVersion } });
    }

    // Host-derived lobby state: version, creature roster mask and damage.
    internal static void Publish()
    {
        if (!Ready || !Host || !PhotonNetwork.InRoom) return;
        var room = PhotonNetwork.CurrentRoom;
        // Clients read these room keys back through Mask and DamageScale.
        room.SetCustomProperties(new Hashtable { { "ah.version", NetworkVersion }, { "ah.mask64", Mask }, { "ah.damage", Damage.Value } });
    }
}

public sealed class AfterHoursRuntime : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Runs every frame; Tick does its own one-second throttling.
    /// </summary>
    void Update() => Plugin.Tick();
    public override void OnPlayerEnteredRoom(Player newPlayer)
    { if (!Plugin.Host) return; foreach (var b in CreatureBrain.Live.ToArray()) if (b) b.ReplayHazards(newPlayer); }
}


[HarmonyPatch(typeof(GameManager), "Awake")]
static class RuntimeLifecyclePatch
{
    static void Postfix() => Plugin.EnsureRuntime();
}

[HarmonyPatch(typeof(MenuPageMain), "Start")]
static class RuntimeMenuRecoveryPatch
{
    // Recovers runtime coverage if GameManager.Awake is not the exact creation
    // point in a future build/session; idempotent after first creation.
    static void Postfix() => Plugin.EnsureRuntime();
}

[HarmonyPatch(typeof(EnemyDirector), "Start")]
static class RegisterPatch
{
    /// <summary>
    /// Runs before the director's Start. Errors are logged and swallowed, so the game's own Start
    /// still runs.
    /// </summary>
    static void Prefix(EnemyDirector __instance)
    {
        if (!Plugin.Ready) return;
        try { Factory.Register(__instance); LootFactory.Register(); }
        catch (Exception e) { Plugin.Log.LogError("Enemy registration failed: " + e); }
    }
}

[HarmonyPatch(typeof(EnemyDirector), "PickEnemies")]
static class SpawnChoicePatch
{
    /// <summary>
    /// Replaces the list by ref on the host only; clients keep whatever list they were given.
    /// </summary>
    static void Prefix(ref List<EnemySetup> _enemiesList)
    {
        if (!Plugin.Ready || !Plugin.Host) return;
        // Preserve every native roster entry.
        var vanilla = _enemiesList.Where(s => !Factory.IsOurs(s)).ToList();
        // Our creatures already in the incoming list whose roster bit is set.
        var eligible = _enemiesList.Where(s => Factory.TryDefinition(s, out var d) && Plugin.IsEnabled(d.index)).ToList();
        // Every registered creature that is enabled, whether or not it is in the incoming list.
        var enabled = Factory.Definitions.Where(p => Plugin.IsEnabled(p.Value.index)).Select(p => p.Key).ToList();
        // A creature counts as below its cap when fewer live combat brains share its index than
        // EncounterRules.MaxActive allows; entries that are not ours always fail.
        bool BelowCap(EnemySetup s) => Factory.TryDefinition(s, out var d)
            && CreatureBrain.Live.Count(o => o && o.IsCombat && o.index == d.index) < EncounterRules.MaxActive(d.index);
        // Eligible pool first, then every enabled creature below its cap; at-cap
        // creatures are dropped except in the all-at-cap safety case.
        var sameTierOk = eligible.Where(BelowCap).ToList();
        var bonusOk = false;
        var shouldCap = true;
        // Example: the list holds creature A at its cap while enabled creature B is below its cap
        // elsewhere, so the pool becomes [B] and is flagged as cross-tier.
        if (sameTierOk.Count == 0) { sameTierOk = enabled.Where(BelowCap).ToList(); bonusOk = sameTierOk.Count > 0; }
        // When every enabled creature is at its cap, caps are ignored so the pool can still hold
        // candidates.
        if (sameTierOk.Count == 0) { sameTierOk = enabled; bonusOk = eligible.Count == 0; shouldCap = false; }
        // The roll is 0 to 99, because the integer Random.Range excludes its upper bound.
        var useCustom = SpawnPolicy.UseCustom(Plugin.Share.Value, UnityEngine.Random.Range(0, 100), Plugin.PackEnabled.Value, sameTierOk.Count);
        // Without a native pool, fall back to the standard tiers minus our creatures.
        if (!useCustom && vanilla.Count == 0)
        {
            // Gathers tiers 1 to 3, drops null or destroyed entries and our own creatures, and
            // removes duplicates.
            vanilla = Enumerable.Range(1, 3).SelectMany(tier => Factory.List(EnemyDirector.instance, tier)).Where(s => s && !Factory.IsOurs(s)).Distinct().ToList();
        }
        _enemiesList = useCustom ? sameTierOk : vanilla;
        SpawnDiagnostics.Write("SPAWN PICK: share=" + Plugin.Share.Value + "%; pool=" + (useCustom ? "After Hours" : "vanilla")
            + "; candidates=" + _enemiesList.Count + "; capsApplied=" + shouldCap + "; crossTier=" + (useCustom && bonusOk)
            + "; peerVersionsConfirmed=" + Plugin.AllPeersReady);
        // Only a warning; the host's spawn choice stays unchanged.
        if (useCustom && !Plugin.AllPeersReady)
            Plugin.Log.LogWarning("Some peer versions are unconfirmed. Honoring the host's spawn setting; every player must have After Hours installed. See AfterHours-spawn-status.txt.");
    }
}
