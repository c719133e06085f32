// Job 9: lobby sync in a Photon room: versions, the host's roster and damage, attack state and late joiners.
using AfterHours;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

[Collection("host")]
public class LobbyTests
{
    static readonly long All = (1L << 42) - 1; // bit i for each of the 42 creatures
    static int Picks() => Host.Log.Split("SPAWN PICK").Length;

    [Fact]
    public void The_host_publishes_version_roster_and_damage_and_a_client_takes_the_rooms()
    {
        var local = PhotonNetwork.LocalPlayer;
        try
        {
            PlayerLoop.Run(1.1f); // a poll outside any room first, as a player has before hosting
            PhotonNetwork.CreateRoom("lobby"); PlayerLoop.Run(1.1f);
            var room = PhotonNetwork.CurrentRoom.CustomProperties;
            Assert.Equal("1.1.10", local.CustomProperties["ah.version"]);
            Assert.Equal(("1.1.10", All, 1f), (room["ah.version"], room["ah.mask64"], room["ah.damage"]));
            // The version is written once, not every poll: an equal value already there is left alone.
            var same = new string("1.1.10".ToCharArray()); local.CustomProperties["ah.version"] = same;
            PlayerLoop.Run(2.1f);
            Assert.Same(same, local.CustomProperties["ah.version"]);
            // A setting change reaches the room at once, without waiting for the poll.
            Plugin.Enabled[3].Value = false; Plugin.Damage.Value = 1.5f;
            Assert.Equal((All & ~8L, 1.5f), (room["ah.mask64"], room["ah.damage"]));
            // As a client the room's roster and damage rule, the local config publishes nothing, and the choice is left alone.
            var host = PhotonNetwork.AddRemotePlayer("Host"); host.CustomProperties["ah.version"] = "1.1.10";
            PhotonNetwork.SetMasterClient(host);
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "ah.mask64", 5L }, { "ah.damage", .5f } });
            Plugin.Damage.Value = 2; PlayerLoop.Run(1.1f);
            Assert.Equal((5L, .5f, .5f), (Plugin.Mask, Plugin.DamageScale, room["ah.damage"]));
            Assert.True(Plugin.IsEnabled(2) && !Plugin.IsEnabled(1));
            GameHost.PlayLevel(); PlayerLoop.Run(.2f);
            int picks = Picks(); EnemyDirector.instance.AmountSetup();
            Assert.Equal(picks, Picks());
            // Becoming master again republishes the local state on the next poll.
            PhotonNetwork.SetMasterClient(local); PlayerLoop.Run(1.1f);
            Assert.Equal((All & ~8L, 2f), (room["ah.mask64"], room["ah.damage"]));
        }
        finally { Plugin.Enabled[3].Value = true; Plugin.Damage.Value = 1; PhotonNetwork.LeaveRoom(); }
    }

    [Fact]
    public void A_peer_without_the_version_is_reported_but_the_hosts_share_still_applies()
    {
        var console = Console.Out; var output = new StringWriter();
        try
        {
            GameHost.PlayLevel(); PlayerLoop.Run(.2f);
            PhotonNetwork.CreateRoom("peers"); PhotonNetwork.AddRemotePlayer("Unmodded"); PlayerLoop.Run(1.1f);
            Assert.False(Plugin.AllPeersReady);
            Plugin.Share.Value = 100; Console.SetOut(output);
            EnemyDirector.instance.AmountSetup();
            var line = Host.Log.Split('\n').Last(l => l.Contains("SPAWN PICK"));
            Assert.Contains("pool=After Hours", line); Assert.EndsWith("peerVersionsConfirmed=False", line);
            Assert.Contains("Some peer versions are unconfirmed", output.ToString());
            PhotonNetwork.PlayerList.Single(p => p.NickName == "Unmodded").CustomProperties["ah.version"] = "1.1.10";
            Assert.True(Plugin.AllPeersReady);
        }
        finally { Console.SetOut(console); Plugin.Share.Value = 42; PhotonNetwork.LeaveRoom(); }
    }

    [Fact]
    public void Attack_state_travels_by_rpc_and_stream_and_a_late_joiner_gets_each_live_hazard()
    {
        Plugin.Share.Value = 0;
        try
        {
            GameHost.PlayLevel(); PlayerLoop.Run(.2f);
            PhotonNetwork.CreateRoom("state");
            var player = PlayerAvatar.instance;
            var brain = Host.Spawn(29, player.transform.position + Vector3.forward * 2);
            var view = brain.GetComponent<PhotonView>();
            // The trapper attacks in the room, its state and grass hazard go out by RPC. A still player is only
            // sensed within 2.4 m, so the player keeps 2 m from it.
            for (int i = 0; i < 60 * 20 && !view.SentRpcs.Any(r => r.Method == "HazardRPC"); i++)
            { player.transform.position = brain.transform.position + CreatureBrain.Flat(player.transform.position - brain.transform.position).normalized * 2; PlayerLoop.Frame(); }
            var sent = view.SentRpcs.First(r => r.Method == "HazardRPC"); double at = PhotonNetwork.Time;
            Assert.Contains(view.SentRpcs, r => r.Method == "StateRPC" && (bool)r.Args[11]);
            PlayerLoop.Run(.5f);
            var late = PhotonNetwork.AddRemotePlayer("Late");
            var replay = Assert.Single(view.SentRpcs, r => r.Method == "HazardRPC" && r.Target == late);
            Assert.Equal(sent.Args[..4], replay.Args[..4]);
            Assert.Equal((float)sent.Args[4] - (PhotonNetwork.Time - at), (float)replay.Args[4], .02);
            // Once it has expired, a later joiner gets nothing.
            PlayerLoop.Run((float)replay.Args[4] + .1f);
            var later = PhotonNetwork.AddRemotePlayer("Later");
            Assert.DoesNotContain(view.SentRpcs, r => r.Target == later);

            brain.enabled = false;
            int seq = brain.Sequence;
            Vector3 a = new(1, 2, 3), f = Vector3.forward;
            void State(int sequence, int phase) => view.RPC("StateRPC", RpcTarget.All, sequence, phase, PhotonNetwork.Time, .5f, 1, Vector3.zero, a, a, a, f, -1, false);
            State(seq + 2, 3);
            Assert.Equal((seq + 2, 3, 1, a), (brain.Sequence, brain.Phase, brain.AttackMode, brain.A));
            // An older sequence is dropped, and so is a message from a sender who is not master.
            State(seq + 1, 1);
            Assert.Equal((seq + 2, 3), (brain.Sequence, brain.Phase));
            var host = PhotonNetwork.PlayerList.Single(p => p.NickName == "Late");
            PhotonNetwork.SetMasterClient(host);
            State(seq + 5, 1);
            Assert.Equal((seq + 2, 3), (brain.Sequence, brain.Phase));
            // The observed stream carries the same state: written here, read back on a client from the master.
            var writer = new PhotonStream(true); brain.OnPhotonSerializeView(writer, default);
            brain.Sequence = 0; brain.Phase = 0; brain.A = default;
            brain.OnPhotonSerializeView(new PhotonStream(false, writer.ToArray()), new PhotonMessageInfo(PhotonNetwork.LocalPlayer, 0, view));
            Assert.Equal((0, 0), (brain.Sequence, brain.Phase));
            brain.OnPhotonSerializeView(new PhotonStream(false, writer.ToArray()), new PhotonMessageInfo(host, 0, view));
            Assert.Equal((seq + 2, 3, 1, a, .5f), (brain.Sequence, brain.Phase, brain.AttackMode, brain.A, brain.ActiveDuration));
        }
        finally { Plugin.Share.Value = 42; PhotonNetwork.LeaveRoom(); }
    }
}
