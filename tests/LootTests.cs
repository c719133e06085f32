// Job 7: loot registered from a native valuable, spawned through REPOLib, and a held item's warned effect.
using AfterHours;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

/// <summary>
/// Every class in the "host" collection runs one after another under xUnit. That matters because
/// each test changes Plugin settings and room state and puts them back in its finally block.
/// </summary>
[Collection("host")]
public class LootTests
{
    /// <summary>
    /// Returns the effect log lines for one definition. The ";" right after the name stops a name
    /// that begins a longer name from matching. Callers count the lines before acting and Skip that
    /// count, so they see only new lines.
    /// </summary>
    static string[] Effects(LootDef d) => Host.Log.Split('\n').Where(l => l.Contains("LOOT EFFECT: " + d.name + ";")).ToArray();

    // A played floor (vanilla enemies only) with the item spawned in front of the player and held by them.
    static (GameObject item, LootDef def) Held(string effect)
    {
        GameHost.PlayLevel(); PlayerLoop.Run(.2f);
        // First throws if no loot definition has the requested effect string, so a renamed effect
        // fails here.
        var def = LootFactory.Definitions.First(d => d.effect == effect);
        // Finds the registered valuable whose prefab is the one at this definition's index. Single
        // fails if that prefab is registered zero times or more than once. The item lands 1 m
        // ahead of the player and 0.3 m up.
        var item = Valuables.SpawnValuable(Valuables.RegisteredValuables.Single(r => r.Prefab == LootFactory.Prefabs[def.index]), PlayerAvatar.instance.transform.position + new Vector3(0, .3f, 1), Quaternion.identity);
        PlayerLoop.Frame();
        // Setting the grabber's grabbed object directly makes the player hold the item without
        // simulated input.
        PlayerAvatar.instance.physGrabber.grabbedPhysGrabObject = item.GetComponent<PhysGrabObject>();
        return (item, def);
    }

    [Fact]
    public void A_spawned_item_carries_its_def_and_held_warns_then_changes_weight_and_restores_it()
    {
        Assert.Equal(16, LootFactory.Prefabs.Count);
        Assert.All(LootFactory.Prefabs.Values, p => Assert.Contains(Valuables.RegisteredValuables, r => r.Prefab == p));
        // The 16 prefabs spread over seven distinct volume types.
        Assert.Equal(7, LootFactory.Prefabs.Values.Select(p => p.GetComponent<ValuableObject>().volumeType).Distinct().Count());
        // A share of 0 keeps the floor to vanilla creatures; the finally block restores the
        // fixture's 42.
        Plugin.Share.Value = 0;
        try
        {
            var (item, def) = Held("weight");
            var valuable = item.GetComponent<ValuableObject>(); var phys = item.GetComponent<PhysGrabObject>(); var body = item.GetComponent<Rigidbody>();
            Assert.InRange(valuable.dollarValueCurrent, def.valueMin, def.valueMax);
            Assert.Equal(def.mass, body.mass);
            Assert.Equal(Enum.Parse<ValuableVolume.Type>(def.size), valuable.volumeType);
            // Its one grab collider is the model-sized box, found by grab-layer queries.
            var box = Assert.Single(phys.colliders).GetComponent<BoxCollider>();
            Assert.Equal(Assets.Bounds("loot_" + def.id).size, box.size);
            Assert.Contains(box, Physics.OverlapSphere(item.transform.position, 1, SemiFunc.LayerMaskGetPhysGrabObject()));
            Assert.NotNull(item.GetComponentInChildren<CreatureRig>());
            Assert.NotEmpty(item.GetComponentsInChildren<MeshRenderer>());
            // Held: the tell cue after 10 + index * 0.33 s, the effect 1.5 s later, the mass back 4 s after that.
            int logged = Effects(def).Length; float start = Time.time, tell = -1, fired = -1;
            // Runs at most 840 frames and stops on the first frame where the mass differs from the
            // definition's.
            for (int i = 0; i < 60 * 14 && fired < 0; i++)
            {
                PlayerLoop.Frame();
                if (tell < 0 && item.GetComponent<AudioSource>().isPlaying) tell = Time.time - start;
                if (body.mass != def.mass) fired = Time.time - start;
            }
            // Worked example: index 2 expects the tell at 10 + 0.66 = 10.66 s, within 0.05 s
            // either way.
            Assert.InRange(tell, 10 + def.index * .33f - .05f, 10 + def.index * .33f + .05f);
            Assert.InRange(fired - tell, 1.45f, 1.55f);
            var line = Assert.Single(Effects(def).Skip(logged));
            // Outcome 0 scales the mass by 0.55 and any other outcome by 1.65. A mass of 2 becomes
            // 1.1 or 3.3, compared to four decimals.
            Assert.Equal(def.mass * (line.Contains("outcome=0") ? .55f : 1.65f), body.mass, 4);
            Assert.Equal(body.mass, phys.massOriginal);
            // The mass is still changed after 3.9 s and back by 4.1 s, so the restore lands in
            // that window.
            PlayerLoop.Run(3.9f);
            Assert.NotEqual(def.mass, body.mass);
            PlayerLoop.Run(.2f);
            Assert.Equal(def.mass, body.mass);
            Assert.Equal(def.mass, phys.massOriginal);
        }
        finally { Plugin.Share.Value = 42; }
    }

    [Fact]
    public void Nothing_fires_with_effects_off_or_on_a_client_and_the_host_in_a_room_fires()
    {
        Plugin.Share.Value = 0;
        try
        {
            var (item, def) = Held("weight");
            var body = item.GetComponent<Rigidbody>(); var audio = item.GetComponent<AudioSource>();
            // cued is only ever OR-ed, so a single frame of playback anywhere in a hold leaves it
            // true.
            int logged = Effects(def).Length; bool cued = false;
            void Hold(float seconds) { for (int i = 0; i < seconds * 60; i++) { PlayerLoop.Frame(); cued |= audio.isPlaying; } }
            // With effects off, 13 s (780 frames) runs past the 10 s tell delay, yet no cue, mass
            // change or log line follows.
            Plugin.LootEffects.Value = false;
            Hold(13);
            Assert.False(cued); Assert.Equal(def.mass, body.mass); Assert.Equal(logged, Effects(def).Length);
            Plugin.LootEffects.Value = true;
            // Another player as master makes this instance a client, and a client fires nothing
            // either.
            PhotonNetwork.CreateRoom("loot"); PhotonNetwork.SetMasterClient(PhotonNetwork.AddRemotePlayer("Host"));
            Hold(13);
            Assert.False(cued); Assert.Equal(def.mass, body.mass); Assert.Equal(logged, Effects(def).Length);
            // Master again: the same hold fires, with tell and effect cued to everyone by RPC.
            PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer);
            Hold(13);
            Assert.True(cued); Assert.NotEqual(def.mass, body.mass); Assert.Single(Effects(def).Skip(logged));
            // The item's view sends EffectRPC exactly twice, with first arguments 0 then 1.
            Assert.Equal(new[] { 0, 1 }, item.GetComponent<PhotonView>().SentRpcs.Where(r => r.Method == "EffectRPC").Select(r => (int)r.Args[0]));
        }
        finally { Plugin.Share.Value = 42; Plugin.LootEffects.Value = true; PhotonNetwork.LeaveRoom(); }
    }
}
