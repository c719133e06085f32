// Jobs 10 and 11: mimics disguised as a far, unseen remote player, and replaying that player's recognised speech.
using AfterHours;
using ExitGames.Client.Photon;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using REPOLib.Modules;
using TMPro;
using UnityEngine;
using Xunit;

[Collection("host")]
public class MimicTests
{
    // A floor (vanilla enemies only) in a room with Ada, a peer running the plug-in, her avatar 14 m west of the
    // player and hidden from them by a wall.
    static PlayerAvatar Room(string name)
    {
        Plugin.Share.Value = 0; GameHost.PlayLevel(); PlayerLoop.Run(.2f);
        PhotonNetwork.CreateRoom(name);
        var ada = PhotonNetwork.AddRemotePlayer("Ada");
        ada.SetCustomProperties(new Hashtable { ["ah.version"] = "1.1.10" });
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube); wall.transform.position = new Vector3(-7, 1, 0); wall.transform.localScale = new Vector3(.2f, 3, 40);
        PlayerLoop.Run(.2f);
        return SemiFunc.PlayerGetList().Single(a => a.photonView.OwnerActorNr == ada.ActorNumber);
    }

    static CreatureBrain Spawn(int index, Vector3 at) { var brain = Host.Spawn(index, at); PlayerLoop.Run(.2f); return brain; }

    [Fact]
    public void A_mimic_wears_a_far_unseen_player_follows_copies_a_crouch_backs_off_from_a_group_and_attacks_alone()
    {
        try
        {
            var ada = Room("disguise"); var player = PlayerAvatar.instance;
            // Nothing else about: loot would draw a mimic's idle acts, other enemies block its sight.
            foreach (var o in ValuableDirector.instance.valuableList.Select(v => v.gameObject).Concat(EnemyDirector.instance.enemiesSpawned.Select(e => e.gameObject)).ToArray()) Object.Destroy(o);
            // Bo stands beside the player: a group.
            var bo = PhotonNetwork.AddRemotePlayer("Bo");
            SemiFunc.PlayerGetList().Single(a => a.playerName == "Bo").transform.position = new Vector3(-1.5f, 0, 0);
            var brain = Spawn(38, new Vector3(12, 0, 0));
            float Away() => Vector3.Distance(brain.transform.position, player.transform.position);
            var label = brain.Body.GetComponentInChildren<TextMeshPro>();
            Transform Disguise() => brain.Body.transform.Find("AH local avatar disguise");
            Color Tint() { var b = new MaterialPropertyBlock(); brain.Rig.GetComponentsInChildren<Renderer>().First(r => r.name.Contains("worker_")).GetPropertyBlock(b); return b.GetColor("_Color"); }
            // Ada, far and unseen, is whom it copies: her avatar instead of its body, her name, her colour.
            PlayerLoop.Run(.5f);
            Assert.Equal("Ada", label.text);
            var paint = ada.playerAvatarVisuals.GetComponentsInChildren<MeshRenderer>();
            Assert.Equal(paint.Select(r => (r.name, r.sharedMaterial)), Disguise().GetComponentsInChildren<MeshRenderer>().Select(r => (r.name, r.sharedMaterial)));
            Assert.All(brain.Rig.GetComponentsInChildren<Renderer>(), r => Assert.False(r.enabled));
            Assert.Equal(paint[0].sharedMaterial.color, Tint());
            // Spawned 12 m from the group, it backs off; it copies the player's crouch.
            float stand = Disguise().localPosition.y;
            player.isCrouching = true; PlayerLoop.Run(2); player.isCrouching = false;
            Assert.True(Disguise().localPosition.y < stand - .1f);
            Assert.True(Away() > 14);
            // Bo leaves: it comes after the lone player.
            PhotonNetwork.RemoveRemotePlayer(bo);
            // On the way its disguise swings the copied arms.
            var arm = Disguise().GetComponentsInChildren<Transform>(true).First(t => t.name == "upperarm_l");
            var rest = ada.playerAvatarVisuals.GetComponentsInChildren<Transform>(true).First(t => t.name == "upperarm_l").localRotation;
            float far = Away(), swing = 0;
            for (int i = 0; i < 60 * 3; i++) { PlayerLoop.Frame(); swing = Mathf.Max(swing, Quaternion.Angle(rest, arm.localRotation)); }
            Assert.True(Away() < far - 2);
            Assert.True(swing > 3);
            // A spell in the truck (out of reach) cools it: 7 s of watching would make it hunt.
            player.RoomVolumeCheck.inTruck = true; PlayerLoop.Run(3); player.RoomVolumeCheck.inTruck = false;
            // Alone, the player walks up to it: it attacks while still disguised, not hunting, and hurts them.
            for (int i = 0; i < 60 * 6.5 && brain.Phase == 0; i++)
            {
                player.transform.position = brain.transform.position + CreatureBrain.Flat(player.transform.position - brain.transform.position).normalized * 1.5f;
                PlayerLoop.Frame();
            }
            Assert.True(brain.Phase != 0 && !brain.Hunting);
            PlayerLoop.Run(2.5f);
            Assert.Equal(100 - Mathf.RoundToInt(brain.Def.damage * Plugin.Damage.Value), player.playerHealth.health);
            // Back at the start, Ada near but hidden, then far but in sight, is no one to copy: a fallback name, its own colour.
            player.transform.position = Vector3.zero; ColorUtility.TryParseHtmlString("#" + brain.Def.color, out var own);
            foreach (var at in new[] { new Vector3(-10, 0, 0), new Vector3(-5, 0, 18) })
            {
                ada.transform.position = at; PlayerLoop.Run(.5f);
                Assert.Matches("^(Temp Worker|New Hire|Night Shift|Relief Crew|Contractor|Intern) 1$", label.text);
                Assert.Null(Disguise()); Assert.Equal(own, Tint());
            }
        }
        finally { Plugin.Share.Value = 42; PhotonNetwork.LeaveRoom(); }
    }

    [Fact]
    public void Remote_speech_is_captured_recognised_kept_replayed_by_a_mimic_and_wiped_but_not_when_muted()
    {
        try
        {
            var ada = Room("voice");
            // Ada says the fixture's phrase, then pauses: her voice source plays it followed by 0.6 s of silence.
            var help = Assets.ReadWave(Path.Combine(Assets.Root, "test-fixtures", "help.wav"));
            var pcm = new float[help.samples]; help.GetData(pcm, 0); Array.Resize(ref pcm, pcm.Length + 9600);
            var speech = AudioClip.Create("Ada says", pcm.Length, 1, 16000, false); speech.SetData(pcm, 0);
            var voice = ada.voiceChat.audioSource; voice.clip = speech;
            static string Clips(int n) => "Automatic voice mimicry / " + n + " usable session clips / recognizer ";
            // Recognition runs on a worker thread: frames go on in real time until the clip is kept or time is up.
            bool Kept(double s) { for (var end = DateTime.Now.AddSeconds(s); !MimicVoiceBank.Status.StartsWith(Clips(1)) && DateTime.Now < end; Thread.Sleep(5)) PlayerLoop.Frame(); return MimicVoiceBank.Status.StartsWith(Clips(1)); }
            // Muted 1.2 s into the phrase: what was heard so far is dropped, not cut at the pause and kept.
            voice.Play(); PlayerLoop.Run(1.2f); voice.mute = true;
            Assert.False(Kept(3));
            voice.mute = false; voice.Stop(); PlayerLoop.Run(.2f);
            voice.Play();
            Assert.True(Kept(20));
            // 5 s on, a mimic disguised as Ada beside a valuable asks for help in her words: only a clip recognised
            // as "help" with a confidence of at least .6 serves there.
            PlayerLoop.Run(5);
            Valuables.SpawnValuable(Valuables.AllValuables[0], new Vector3(3, .3f, 1), Quaternion.identity);
            var brain = Spawn(39, new Vector3(3, 0, 0));
            var mouth = brain.Body.GetComponents<AudioSource>().Single(s => s.clip && s.clip.name == "AH session voice");
            Assert.True(mouth.isPlaying);
            Assert.InRange(mouth.clip.length, 1.6f, 2f); // the phrase, cut at its pause
            Assert.Contains("MIMIC voice: species=" + brain.Def.id + "; context=help; local disguise actor=" + ada.photonView.OwnerActorNr, Host.Log);
            // The settings page shows the recogniser's status; "Clear local voice clips" wipes the clip, even mid-replay.
            var page = MenuTests.OpenRoster();
            Assert.Contains(Clips(1) + "ready", MenuTests.Labels(page));
            MenuTests.Click(page.GetComponentsInChildren<REPOButton>().Single(b => b.labelTMP.text == "Clear local voice clips"));
            Assert.Equal(Clips(0) + "ready", MimicVoiceBank.Status);
            Assert.False(mouth.isPlaying);
            // Said again and kept, then the room is left: wiped too.
            voice.Play();
            Assert.True(Kept(20));
            PhotonNetwork.LeaveRoom(); PlayerLoop.Run(.2f);
            Assert.Equal(Clips(0) + "ready", MimicVoiceBank.Status);
        }
        finally { Plugin.Share.Value = 42; PhotonNetwork.LeaveRoom(); MenuManager.instance.PageCloseAll(); }
    }
}
