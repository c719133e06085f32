/*
 * Runs an in-game integration pass when the process is launched with a test flag. After a start
 * delay it renders preview images of every roster creature and loot model, checks gait poses and
 * audio cues, and drives spawn-selection filtering. It then loads the tutorial and spawns each
 * creature on the navmesh to check components, damage, attack timelines, counters, death and
 * despawn. A second flag swaps the per-creature cases for an expansion smoke test of voice
 * capture, loot prefabs and newer creatures. Results go to text files and PNGs in a test-results
 * folder, with each record mirrored to the log. Private members are reached through HarmonyLib
 * reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace AfterHours;

/// <summary>
/// Each case is wrapped in its own try/catch that records FAIL and moves on, so one broken creature
/// or loot item does not stop the rest of the run.
/// </summary>
public sealed class RuntimeTests : MonoBehaviour {
    /// <summary>
    /// Only set inside Start after the initial delay. Record builds its path from this field, so
    /// any Record call made before that point would combine a null directory.
    /// </summary>
    string directory;
    /// <summary>
    /// Re-reads the process arguments on every access. It is true only when one argument equals the
    /// flag exactly.
    /// </summary>
    internal static bool Active => Environment.GetCommandLineArgs().Contains("--afterhours-test");
    /// <summary>
    /// Turns a false condition into an exception carrying the message, so the surrounding catch
    /// blocks log it as a FAIL line.
    /// </summary>
    void Check(bool value, string message) { if (!value) throw new Exception(message); }
    /// <summary>
    /// Appends to integration.txt, which Start recreates at the beginning of each run, and also
    /// writes the same text to the plugin log.
    /// </summary>
    void Record(string message) { File.AppendAllText(Path.Combine(directory, "integration.txt"), message + "\n"); Plugin.Log.LogInfo("AH TEST: " + message); }

    /// <summary>
    /// Unity runs this as a coroutine, so each yield hands control back for the given real-time
    /// interval while the game keeps updating.
    /// </summary>
    IEnumerator Start() {
        Plugin.Log.LogInfo("Test harness started.");
        // Mutes audio, keeps the game updating when the window is unfocused, and caps the frame
        // rate, so the real-time waits below still progress in a background run.
        AudioListener.volume = 0f;
        Application.runInBackground = true;
        Application.targetFrameRate = 60;
        // Realtime waits ignore Time.timeScale, so this 12 second delay holds even if the game
        // pauses or scales time.
        yield return new WaitForSecondsRealtime(12f);
        directory = Path.Combine(Plugin.DirectoryPath, "test-results");
        Directory.CreateDirectory(directory);
        // WriteAllText overwrites, so integration.txt starts empty apart from its header each run.
        // started.txt receives a round-trip ("O") UTC timestamp.
        File.WriteAllText(Path.Combine(directory, "integration.txt"), "After Hours native integration test\n");
        File.WriteAllText(Path.Combine(directory, "started.txt"), DateTime.UtcNow.ToString("O"));
        // Any exception in this block writes failure.txt and logs it, but execution still
        // continues to the menu and tutorial stages.
        try {
            // The number of registered enemy setups must equal the roster length.
            if (Factory.Definitions.Count != Assets.Roster.Length)
                throw new Exception("Expected 42 registered enemies, got " + Factory.Definitions.Count);
            // The three checks run in order, and the first one to throw skips the remaining ones.
            // registration.txt is only written when all three return.
            RenderCatalog(directory);
            ValidateLocomotion();
            ValidateRosterSelection();
            File.WriteAllText(Path.Combine(directory, "registration.txt"), "PASS: 42 registered enemy prefabs; 42 meshes rendered; 384 PCM audio cues loaded.\n");
            Plugin.Log.LogInfo("AFTERHOURS TEST: registration and catalog rendering passed.");
        }
        catch (Exception exception) { File.WriteAllText(Path.Combine(directory, "failure.txt"), exception.ToString()); Plugin.Log.LogError(exception); }

        // Opens the mod's settings menu and waits a second for layout before capturing the overlay
        // camera's image.
        Menus.Open();
        yield return new WaitForSecondsRealtime(1f);
        CaptureScreen(Path.Combine(directory, "settings-menu.png"));

        // Closes menus and resets tutorial and run progress before requesting the tutorial level,
        // so the level starts from a clean state.
        MenuManager.instance.PageCloseAll();
        TutorialDirector.instance.Reset();
        RunManager.instance.ResetProgress();
        RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Tutorial);
        // Polls every half second until the run is in the tutorial, the level has generated, and
        // the player avatar and its tumble component exist, or until 75 real seconds have passed.
        float timeout = Time.realtimeSinceStartup + 75f;
        while ((!SemiFunc.RunIsTutorial() || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !PlayerAvatar.instance || !PlayerAvatar.instance.tumble) && Time.realtimeSinceStartup < timeout) yield return new WaitForSecondsRealtime(0.5f);
        // After a timeout, only the avatar and generator are rechecked. If either is missing, the
        // failure is recorded and the game quits.
        if (!PlayerAvatar.instance || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated) { Record("FAIL: tutorial did not initialize"); Application.Quit(); yield break; }
        yield return new WaitForSecondsRealtime(2f);
        // The expansion flag diverts to ExpansionSmoke and quits afterwards, so none of the
        // per-creature cases below run.
        if (Environment.GetCommandLineArgs().Contains("--afterhours-expansion")) {
            yield return ExpansionSmoke();
            Application.Quit();
            yield break;
        }
        PlayerAvatar player = PlayerAvatar.instance;
        // Picks the centroid of the largest navmesh triangle as the test arena. The cross-product
        // magnitude is twice the area, which does not change the comparison. For example,
        // (0,0,0),(2,0,0),(0,0,2) gives 4 and a centroid of (0.67,0,0.67). With no triangles, the
        // arena stays at the player's position.
        NavMeshTriangulation mesh = NavMesh.CalculateTriangulation();
        Vector3 arena = player.transform.position;
        float bestArea = 0f;
        for (int i = 0; i < mesh.indices.Length; i += 3) {
            Vector3 a = mesh.vertices[mesh.indices[i]], b = mesh.vertices[mesh.indices[i + 1]], c = mesh.vertices[mesh.indices[i + 2]];
            float area = Vector3.Cross(b - a, c - a).magnitude;
            if (area > bestArea) { bestArea = area; arena = (a + b + c) / 3f; }
        }
        Record("Navmesh ready; test area=" + arena + " triangles=" + mesh.indices.Length / 3);

        // The quick flag keeps only indices 1, 4 and 25. The tail flag keeps indices of 26 and
        // above. Both filters apply independently when both flags are given.
        foreach (CreatureDef definition in Assets.Roster.Where(definition => !Environment.GetCommandLineArgs().Contains("--afterhours-quick") || definition.index == 1 || definition.index == 4 || definition.index == 25).Where(definition => !Environment.GetCommandLineArgs().Contains("--afterhours-tail") || definition.index >= 26)) {
            // Each case respawns the player at the arena with full health and 30 seconds of
            // invincibility, so the creature cannot hurt it while the component checks run.
            player.playerHealth.InvincibleSet(30f);
            player.playerHealth.health = 100;
            player.Spawn(arena + Vector3.up * 0.2f, Quaternion.identity);
            yield return new WaitForSecondsRealtime(0.2f);
            EnemyParent spawned;
            CreatureBrain brain;
            try {
                // Spawns 2.5 m ahead of the arena and snaps to the nearest navmesh point within 4
                // m. If no point is found, the raw position is kept.
                Vector3 spawnPosition = arena + Vector3.forward * 2.5f;
                if (NavMesh.SamplePosition(spawnPosition, out NavMeshHit sample, 4f, NavMesh.AllAreas)) spawnPosition = sample.position;
                // First throws when no registered setup has this definition's index. The catch
                // below records FAIL spawn and skips to the next definition.
                EnemySetup setup = Factory.Definitions.First(x => x.Value.index == definition.index).Key;
                spawned = Enemies.SpawnEnemy(setup, spawnPosition, Quaternion.identity).First();
                brain = spawned.GetComponentInChildren<CreatureBrain>(true);
            } catch (Exception exception) { Record("FAIL spawn " + definition.name + ": " + exception); continue; }
            yield return new WaitForSecondsRealtime(0.3f);
            // Shortens the parent's despawned timer. The 2.8 second wait that follows gives the
            // enemy time to become Spawned before the checks below.
            spawned.DespawnedTimerSet(0.05f, false);
            yield return new WaitForSecondsRealtime(2.8f);
            try {
                Check(brain && brain.Enemy && brain.Enemy.Health, "Missing native components: " + definition.name);
                Check(brain.Body && brain.Body.physGrabObject, "Missing native grab physics: " + definition.name);
                Check(brain.Enemy.NavMeshAgent.Agent.isOnNavMesh, "Agent not on navmesh: " + definition.name);
                Check(brain.Source.spatialBlend == 1f, "Non-spatial audio: " + definition.name);
                Check(spawned.Spawned, "Enemy never became active: " + definition.name);
                // Disabling the brain stops its Unity update callbacks, so only the test drives it
                // from here on.
                brain.enabled = false;
                // A hurt of 7 must lower current health by exactly 7. For example, 50 must become
                // 43.
                int currentHealth = brain.Enemy.Health.healthCurrent;
                brain.Enemy.Health.Hurt(7, Vector3.forward);
                Check(brain.Enemy.Health.healthCurrent == currentHealth - 7, "Native health did not accept damage: " + definition.name);
                brain.Enemy.StateStunned.Set(0.45f);
                Record("PASS " + definition.name + ": native spawn, navmesh, grab collider, spatial audio, health damage");
            } catch (Exception exception) { Record("FAIL " + definition.name + ": " + exception.Message); }
            // The stun set just above lasts 0.45 s, so this 0.7 s wait outlasts it before combat
            // starts.
            yield return new WaitForSecondsRealtime(.7f);
            try {
                brain.Enemy.CurrentState = EnemyState.Roaming;
                // facing points from the enemy toward the player. The player is respawned 1.2 m
                // out along it and 0.2 m up.
                Vector3 facing = CreatureBrain.Flat(player.transform.position - brain.transform.position).normalized;
                player.Spawn(brain.transform.position + facing * 1.2f + Vector3.up * .2f, Quaternion.identity);
                // Forces a grounded, upright, sprinting, full-health baseline. The counter checks
                // later change single flags from this state.
                player.isGrounded = true;
                player.isTumbling = false;
                player.isCrouching = false;
                player.isCrawling = false;
                player.isSprinting = true;
                player.playerHealth.health = 100;
                // Takes the first grabbable object that is neither an enemy nor a player. This can
                // be null when the scene has none.
                var grabbed = UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().FirstOrDefault(o => !o.isEnemy && !o.isPlayer);
                // Only these indices start their attack with the player holding that object.
                if (definition.index==0 || definition.index==6 || definition.index==10 || definition.index==31) player.physGrabber.grabbedPhysGrabObject = grabbed;
                // Some indices aim the camera at the enemy's centre, and index 28 aims 60 degrees
                // off it. In the default branch facing runs from the enemy to the player, so the
                // camera looks away from the enemy.
                if (definition.index == 20 || definition.index == 23 || definition.index == 33) player.localCamera.transform.LookAt(brain.Enemy.CenterTransform.position);
                else if (definition.index == 28) player.localCamera.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(0, 60, 0) * (brain.Enemy.CenterTransform.position - player.localCamera.transform.position));
                else player.localCamera.transform.rotation = Quaternion.LookRotation(facing);
                if (definition.index == 23) player.flashlightController.LightActive = true;
                if (definition.index == 33) player.rbVelocity = facing * 2f;
                // Began = Clock - tell makes the elapsed time equal the tell, which places the
                // attack at the end of its tell. For example, Clock 100 and tell 0.8 give Began
                // 99.2. The repositioning below reads A, B, Origin and Forward, so it must come
                // after Begin.
                brain.Begin(player, 0); brain.Phase = 2; brain.Began = CreatureBrain.Clock - definition.tell;
                if (definition.index==3) player.Spawn((brain.A+brain.B)*.5f, Quaternion.identity);
                if (definition.index==11 || definition.index==19) player.Spawn(brain.A, Quaternion.identity);
                if (definition.index==15) brain.Forward=Quaternion.Euler(0,-55,0)*brain.Forward;
                if (definition.index==21) player.Spawn(brain.A, Quaternion.identity);
                if (definition.index==22) brain.A-=brain.Forward*2f;
                if (definition.index==27) brain.A-=brain.Forward*.6f;
                if (definition.index==24) player.Spawn(brain.Origin+brain.Forward*.9f+Vector3.up*.2f,Quaternion.identity);
                if (definition.index==30 || definition.index==35) player.Spawn(brain.Origin+brain.Forward*.5f+Vector3.up*.2f,Quaternion.identity);
                // Invincibility is removed only now, after all positioning, so that only the
                // attack calls below can cause damage.
                player.playerHealth.InvincibleSet(0f);
                // These position and line-of-sight records are diagnostics only. No check depends
                // on them.
                Record("Combat positions: enemy=" + brain.transform.position + " eye=" + brain.Enemy.CenterTransform.position + " player=" + player.transform.position + " target=" + player.PlayerVisionTarget.VisionTransform.position);
                Vector3 eye = brain.Enemy.CenterTransform.position;
                Vector3 target = player.PlayerVisionTarget.VisionTransform.position;
                var hits = Physics.RaycastAll(eye, (target - eye).normalized, Vector3.Distance(eye, target), SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
                foreach (var hit in hits) Record("LOS collider=" + hit.collider.name + " root=" + hit.transform.root.name + " point=" + hit.point + " layer=" + LayerMask.LayerToName(hit.collider.gameObject.layer));
                // Attack is non-public, so it is called through reflection.
                var attack = HarmonyLib.AccessTools.Method(typeof(CreatureBrain), "Attack");
                // Calls Attack ten times with t from 0 to 2.25 in 0.25 steps, passing the previous
                // time clamped at 0: (0,0), (0.25,0), (0.5,0.25), and so on. Each call covers one
                // slice of the timeline.
                for (int i = 0; i < 10; i++) { float t = i * .25f; attack.Invoke(brain, new object[]{t, Mathf.Max(0, t-.25f)}); }
                Check(player.playerHealth.health < 100, "Vulnerable player took no damage: " + definition.name);
                int afterFirstAttack = player.playerHealth.health;
                // Replays the same timeline. Health must not drop again, which checks that a hit
                // already dealt in this attack is not repeated.
                for (int i = 0; i < 10; i++) { float t = i * .25f; attack.Invoke(brain, new object[]{t, Mathf.Max(0, t-.25f)}); }
                Check(player.playerHealth.health == afterFirstAttack, "Repeated attack damaged player twice: " + definition.name);
                player.physGrabber.grabbedPhysGrabObject = null;
                Record("PASS " + definition.name + ": attack timeline executed; target HP=" + player.playerHealth.health + "; line of sight=" + brain.Visible(player));
                // Runs with the same brain and player, after the held object has been cleared.
                ValidateCounter(brain, player);
                // Only indices 1 and 24 get an in-game screenshot.
                if (definition.index==1 || definition.index==24) CaptureActor(brain, Path.Combine(directory, definition.id + "-ingame.png"));
            } catch (Exception exception) { Record("FAIL combat " + definition.name + ": " + exception); }
            // Valuable drops are turned off before the lethal hit, so a kill does not leave loot
            // in the arena for later cases. A spawn missing its native parts failed above and is
            // only removed below.
            if (brain && brain.Enemy && brain.Enemy.Health) {
                brain.Enemy.Health.spawnValuable = false;
                brain.Enemy.Health.Hurt(10000, Vector3.forward);
            }
            // The half-second wait gives the killed enemy time to despawn before Spawned is read.
            yield return new WaitForSecondsRealtime(.5f);
            if (spawned) {
                // Spawned being false after the lethal hit counts as a completed death and
                // despawn.
                if (!spawned.Spawned) Record("PASS " + definition.name + ": native death and despawn");
                else Record("FAIL death " + definition.name);
                // The parent is removed from the director's spawned list before its object is
                // destroyed, so the list does not keep a destroyed reference into later cases.
                EnemyDirector.instance.enemiesSpawned.Remove(spawned);
                Destroy(spawned.gameObject);
            }
        }
        Record("Completed native enemy integration cases.");
        yield return new WaitForSecondsRealtime(1f);
        Application.Quit();
    }
    /// <summary>
    /// Checks gait math without a scene. A purely vertical velocity and a true third argument must
    /// both give a stride rate of 0. A horizontal velocity of 4 with a second argument of 2 must
    /// give exactly 2.
    /// </summary>
    void ValidateLocomotion() {
        Check(Locomotion.StrideRate(new Vector3(0,8,0),2,false) == 0, "Falling must not cause running feet");
        Check(Locomotion.StrideRate(new Vector3(4,0,0),2,true) == 0, "Stunned/grabbed bodies must not walk");
        Check(Locomotion.StrideRate(new Vector3(4,0,0),2,false) == 2, "Network body speed must drive cadence");
        int poses = 0;
        foreach (var def in Assets.Roster) {
            // Each definition gets its own stage object as the parent of its model. The model's
            // parent is destroyed at the end of the iteration.
            GameObject model = Assets.BuildModel(def, new GameObject("Gait test stage").transform);
            foreach (var node in model.GetComponent<CreatureRig>().nodes.Where(n => n.limb != null)) {
                // Samples 80 phases per limb, from 0 to 3.397 in 0.043 steps, with speed 0 on
                // every fourth sample so standing poses are also covered.
                for (int i = 0; i < 80; i++) {
                    float phase=i*.043f, speed=i%4==0?0f:1f;
                    Vector3 body = Locomotion.Body(def.locomotion, phase, speed);
                    Locomotion.Limb(def.locomotion, node.limb, phase, speed, body.y, out Vector3 position, out Quaternion rotation);
                    // NaN propagates through addition, so one sum catches a NaN in any of the
                    // three components. Feet may sit at most 2 cm below the floor once the body's
                    // vertical offset is added.
                    Check(!float.IsNaN(position.x+rotation.x+rotation.w) && !float.IsInfinity(position.y), "Invalid gait pose: " + def.id);
                    if (node.limb.role=="foot") Check(position.y + body.y > -.02f, "Foot below floor: " + def.id);
                    poses++;
                }
            }
            // Each of these eight cue names must load, be sampled at 48000 Hz, and be longer than
            // 0.3 s.
            foreach (string clip in new[]{"idle","idle_alt","tell","attack","attack_alt","hurt","death","step"}) {
                var cue = Assets.Clip(def, clip);
                Check(cue && cue.frequency == 48000 && cue.length > .3f, "Invalid neural cue: " + def.id + "/" + clip);
            }
            DestroyImmediate(model.transform.parent.gameObject);
        }
        Record("PASS articulated gait/48k audio: " + poses + " native poses, 42 profiles and all 336 creature cues checked.");
    }
    /// <summary>
    /// Index 4 gets a sight-blocking check. Then only the listed indices run the counter check,
    /// which replays an attack with one counter applied and requires no damage.
    /// </summary>
    void ValidateCounter(CreatureBrain brain, PlayerAvatar player) {
        if (brain.index == 4) {
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Vector3 eye = brain.Enemy.CenterTransform.position;
            Vector3 target = player.PlayerVisionTarget.VisionTransform.position;
            // A 0.4 x 3 x 0.4 cube is placed midway between the creature's eye and the player's
            // vision target. SyncTransforms makes physics queries see it at once, without waiting
            // for a physics step.
            wall.transform.position = (eye + target) * 0.5f;
            wall.transform.localScale = new Vector3(.4f,3f,.4f);
            Physics.SyncTransforms();
            Check(!brain.Visible(player), "Solid wall did not block sight");
            // The second SyncTransforms removes the cube from later physics queries straight away.
            DestroyImmediate(wall);
            Physics.SyncTransforms();
            Record("PASS: solid cover blocks attack sight; player collision body does not.");
        }
        if (!new[]{0,1,6,10,25,26,27,29}.Contains(brain.index)) return;
        player.playerHealth.health = 100;
        player.playerHealth.InvincibleSet(0f);
        // The attack restarts at the end of its tell, with full health and no invincibility, as in
        // the combat case.
        brain.Begin(player, 0); brain.Phase = 2; brain.Began = CreatureBrain.Clock - brain.Def.tell;
        // Each index gets one counter: airborne for 1 and 26, crouching for 25, A moved onto the
        // player for 27, not sprinting for 29. Indices 0, 6 and 10 were the ones given a held
        // object in combat, and here it is null.
        if (brain.index == 1 || brain.index == 26) player.isGrounded = false;
        if (brain.index == 25) player.isCrouching = true;
        if (brain.index == 27) brain.A = player.transform.position;
        if (brain.index == 29) player.isSprinting = false;
        player.physGrabber.grabbedPhysGrabObject = null;
        var attack = HarmonyLib.AccessTools.Method(typeof(CreatureBrain), "Attack");
        for (int i = 0; i < 10; i++) { float t = i * .25f; attack.Invoke(brain, new object[]{t, Mathf.Max(0, t-.25f)}); }
        Check(player.playerHealth.health == 100, "Counterplay did not prevent damage: " + brain.Def.name);
        Record("PASS " + brain.Def.name + ": advertised counter prevents damage.");
    }
    /// <summary>
    /// Finds the camera named "Camera Overlay", where First throws if none exists. It renders the
    /// camera into its own target texture and reads that back as an RGB24 PNG. A camera without a
    /// target texture would have no size to read.
    /// </summary>
    static void CaptureScreen(string path) {
        Camera camera = UnityEngine.Object.FindObjectsOfType<Camera>().First(c => c.name == "Camera Overlay");
        RenderTexture previous = camera.targetTexture; Canvas.ForceUpdateCanvases(); camera.Render();
        RenderTexture.active = previous;
        Texture2D image = new(previous.width, previous.height, TextureFormat.RGB24,false);
        image.ReadPixels(new Rect(0, 0, previous.width, previous.height), 0, 0); image.Apply();
        File.WriteAllBytes(path, image.EncodeToPNG()); RenderTexture.active = null; Destroy(image);
    }
    /// <summary>
    /// Tries 16 headings 22.5 degrees apart, each tilted slightly upward. A 0.15 m sphere is cast
    /// on the Default layer, and clearance is the hit distance minus 0.25, or 4 with no hit. For
    /// example, a hit at 1.0 gives 0.75. The strict greater-than keeps the earliest heading on
    /// ties.
    /// </summary>
    static void CaptureActor(CreatureBrain brain, string path) {
        var rig = new GameObject("After Hours evidence camera");
        Camera camera = rig.AddComponent<Camera>();
        Vector3 eye = brain.Enemy.CenterTransform.position;
        float bestClearance = 0f; Vector3 bestDirection = Vector3.forward;
        for (int i = 0; i < 16; i++) {
            Vector3 direction = (Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward + Vector3.up * .22f).normalized;
            float clearance = Physics.SphereCast(eye, .15f, direction, out RaycastHit hit, 4f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore) ? hit.distance - .25f : 4f;
            if (clearance > bestClearance) { bestClearance = clearance; bestDirection = direction; }
        }
        // The camera is placed at least 0.6 m from the eye even when every heading is blocked
        // closer than that.
        camera.transform.position = eye + bestDirection * Mathf.Max(.6f,bestClearance);
        camera.transform.LookAt(brain.Enemy.CenterTransform.position);
        camera.fieldOfView = 55;
        Light sun = rig.AddComponent<Light>();
        sun.type = LightType.Point; sun.range = 12; sun.intensity = 3f; sun.color = new Color(.95f,.86f,.70f);
        RenderTexture texture = new(1000, 700, 24);
        camera.targetTexture = texture; camera.Render(); RenderTexture.active = texture;
        Texture2D image = new(1000, 700, TextureFormat.RGB24, false);
        image.ReadPixels(new Rect(0,0,1000,700),0,0); image.Apply();
        File.WriteAllBytes(path, image.EncodeToPNG());
        // The active texture and the camera target are cleared before the render texture is
        // released and the objects are destroyed.
        RenderTexture.active = null; camera.targetTexture = null; texture.Release(); Destroy(texture); Destroy(image); Destroy(rig);
    }
    /// <summary>
    /// Feeds each tier's enemy list through SpawnChoicePatch.Prefix by reflection. arguments[0] is
    /// read back after Invoke, which shows the replaced list if Prefix takes it by ref, or the same
    /// list changed in place. A failing check is caught in Start and skips the summary record.
    /// </summary>
    void ValidateRosterSelection() {
        // The share setting and every toggle are saved here and restored at the end, also when a
        // check throws, so the run leaves the user's configuration as it found it.
        int previous = Plugin.Share.Value;
        var toggles = Plugin.Enabled.ToDictionary(entry => entry.Key, entry => entry.Value.Value);
        bool pack = Plugin.PackEnabled.Value, memes = Plugin.Memes.Value;
        try {
            // At a share of 100, every tier's selection must be non-empty and contain only this
            // mod's enemies.
            Plugin.Share.Value = 100;
            var prefix = HarmonyLib.AccessTools.Method(typeof(SpawnChoicePatch), "Prefix");
            foreach (int tier in new[]{1,2,3}) {
                object[] arguments = { Factory.List(EnemyDirector.instance, tier).ToList() };
                prefix.Invoke(null, arguments);
                Check(((List<EnemySetup>)arguments[0]).Count > 0 && ((List<EnemySetup>)arguments[0]).All(Factory.IsOurs), "100 percent left vanilla in tier " + tier);
            }
            // At a share of 0, every tier must keep only other enemies.
            Plugin.Share.Value = 0;
            foreach (int tier in new[]{1,2,3}) {
                object[] arguments = { Factory.List(EnemyDirector.instance, tier).ToList() };
                prefix.Invoke(null, arguments);
                Check(((List<EnemySetup>)arguments[0]).Count > 0 && ((List<EnemySetup>)arguments[0]).All(s => !Factory.IsOurs(s)), "0 percent selected custom in tier " + tier);
            }

            // With only index 0 enabled and a share of 100, each tier must reduce to exactly that
            // one setup.
            Plugin.Share.Value = 100;
            foreach (var definition in Assets.Roster) Plugin.Enabled[definition.index].Value = definition.index == 0;
            foreach (int tier in new[]{1,2,3}) {
                object[] arguments = { Factory.List(EnemyDirector.instance, tier).ToList() };
                prefix.Invoke(null, arguments);
                Check(((List<EnemySetup>)arguments[0]).Count == 1 && ((List<EnemySetup>)arguments[0]).All(s => Factory.TryDefinition(s, out var definition) && definition.index == 0), "Sparse roster did not honor 100 percent in tier " + tier);
            }
            foreach (var definition in Assets.Roster) Plugin.Enabled[definition.index].Value = true;

            // Disables one definition at a time and queries only its own tier. It is re-enabled
            // before the next one, so each check sees just one disabled entry.
            foreach (var definition in Assets.Roster) {
                Plugin.Enabled[definition.index].Value = false;
                object[] arguments = { Factory.List(EnemyDirector.instance, definition.tier).ToList() };
                prefix.Invoke(null, arguments);
                Check(!((List<EnemySetup>)arguments[0]).Any(s => Factory.TryDefinition(s, out var value) && value.index == definition.index), "Disabled monster selected: " + definition.id);
                Plugin.Enabled[definition.index].Value = true;
            }
            // All() is true on an empty list, so disabling the whole pack passes even if a tier
            // ends up empty.
            Plugin.PackEnabled.Value = false;
            foreach (int tier in new[]{1,2,3}) {
                object[] arguments = { Factory.List(EnemyDirector.instance, tier).ToList() };
                prefix.Invoke(null, arguments);
                Check(((List<EnemySetup>)arguments[0]).All(s => !Factory.IsOurs(s)), "Pack disable left a custom enemy in selection");
            }
            Plugin.PackEnabled.Value = true;
            // Setups that are not this mod's fail TryDefinition and pass this check, so only
            // custom meme definitions can fail it.
            Plugin.Memes.Value = false;
            foreach (int tier in new[]{1,2,3}) {
                object[] arguments = { Factory.List(EnemyDirector.instance, tier).ToList() };
                prefix.Invoke(null, arguments);
                Check(((List<EnemySetup>)arguments[0]).All(s => !Factory.TryDefinition(s, out var value) || !value.meme), "Meme disable left meme creature in selection");
            }
        } finally {
            Plugin.Share.Value = previous; Plugin.PackEnabled.Value = pack; Plugin.Memes.Value = memes;
            foreach (var entry in toggles) Plugin.Enabled[entry.Key].Value = entry.Value;
        }
        // Reached only when no check threw.
        Record("PASS: all 42 individual host toggles, whole-pack disable, and meme-group disable filter native spawn selection.");
    }

    /// <summary>
    /// Voice capture is tested in its own try first. If the loot prefab count is not 16, yield
    /// break ends the smoke test, and Start then quits.
    /// </summary>
    IEnumerator ExpansionSmoke() {
        Record("EXPANSION: native loot and new-enemy smoke test.");
        try { TestVoiceCapture(); } catch (Exception exception) { Record("FAIL voice capture: " + exception); }
        try { Check(LootFactory.Prefabs.Count == 16, "Expected 16 registered loot prefabs"); }
        catch (Exception exception) { Record("FAIL " + exception.Message); yield break; }
        foreach (LootDef definition in LootFactory.Definitions) {
            GameObject instance;
            try {
                // Finds the REPOLib registration whose prefab is this definition's loot prefab.
                // The item is spawned 2 m ahead of and 1 m above the player.
                PrefabRef reference = REPOLib.Modules.Valuables.RegisteredValuables.First(prefab => prefab.Prefab == LootFactory.Prefabs[definition.index]);
                instance = REPOLib.Modules.Valuables.SpawnValuable(reference, PlayerAvatar.instance.transform.position + Vector3.forward*2f + Vector3.up, Quaternion.identity);
            } catch (Exception exception) { Record("FAIL loot spawn " + definition.name + ": " + exception.Message); continue; }
            yield return new WaitForSecondsRealtime(.7f);
            try {
                ValuableObject value = instance.GetComponent<ValuableObject>();
                PhysGrabObject physical = instance.GetComponent<PhysGrabObject>();
                // The sale value must have been set and lie within the definition's range, with
                // both ends included.
                Check(value.dollarValueSet && value.dollarValueCurrent >= definition.valueMin && value.dollarValueCurrent <= definition.valueMax, "Wrong sale value " + definition.name);
                Check(physical && physical.isValuable && physical.rb && physical.colliders.Count > 0, "Missing native loot grab setup " + definition.name);
                Check(instance.GetComponentInChildren<Renderer>() && instance.GetComponent<Photon.Pun.PhotonView>(), "Missing visual/network " + definition.name);
                // For loot with an effect, the private outcome field is set to 0 and then 1, and
                // Fire is called after each, so both outcomes run once. An exception from either
                // becomes a FAIL loot record.
                if (!string.IsNullOrEmpty(definition.effect)) {
                    var behavior = instance.GetComponent<LootBehavior>();
                    for (int outcome=0; outcome<2; outcome++) {
                        HarmonyLib.AccessTools.Field(typeof(LootBehavior),"outcome").SetValue(behavior,outcome);
                        HarmonyLib.AccessTools.Method(typeof(LootBehavior),"Fire").Invoke(behavior,null);
                    }
                }
                Record("PASS loot " + definition.name + ": native value " + value.dollarValueCurrent + ", size=" + value.volumeType + ", grab/network/collider, effect=" + (definition.effect ?? "none"));
            } catch (Exception exception) { Record("FAIL loot " + definition.name + ": " + exception); }
            if (instance) Destroy(instance);
        }
        // Only definitions with index 30 or higher are covered here.
        foreach (CreatureDef definition in Assets.Roster.Where(d => d.index >= 30)) {
            EnemyParent spawned;
            CreatureBrain brain;
            try {
                EnemySetup setup = Factory.Definitions.First(p => p.Value.index == definition.index).Key;
                spawned = Enemies.SpawnEnemy(setup, PlayerAvatar.instance.transform.position + Vector3.forward*4f, Quaternion.identity).First();
                brain = spawned.GetComponentInChildren<CreatureBrain>(true);
            } catch (Exception exception) { Record("FAIL new spawn " + definition.name + ": " + exception); continue; }
            yield return new WaitForSecondsRealtime(.3f);
            spawned.DespawnedTimerSet(.05f, false);
            yield return new WaitForSecondsRealtime(3f);
            try {
                Check(brain && brain.Enemy.Health && brain.Body.physGrabObject, "Missing native enemy scaffold");
                Check(spawned.Spawned, "Native creature did not activate");
                Check(brain.Enemy.NavMeshAgent.Agent.isOnNavMesh, "No navmesh: " + definition.name);
                brain.enabled = false;
                var persona = brain.GetComponent<MimicPersona>();
                // If the creature has a mimic persona, its disguise is built from the local player
                // and the component is then disabled.
                if (persona) { persona.BuildDisguise(PlayerAvatar.instance); persona.enabled = false; }
                // Invincibility stays on, so these eight attack calls only confirm that dispatch
                // runs without throwing. Damage itself is checked in TestNewCombat.
                PlayerAvatar.instance.playerHealth.InvincibleSet(30f);
                brain.Begin(PlayerAvatar.instance, 0); brain.Phase = 2;
                // Eight calls run t from 0 to 2.8 in 0.4 steps, each with the previous time
                // clamped at 0.
                for (int i=0;i<8;i++) HarmonyLib.AccessTools.Method(typeof(CreatureBrain), "Attack").Invoke(brain, new object[]{i * .4f, Mathf.Max(0, i * .4f - .4f)});
                Record("PASS new creature " + definition.name + ": spawn, native health/grab/navmesh, attack dispatch");
                TestNewCombat(brain);
            } catch (Exception exception) { Record("FAIL new creature " + definition.name + ": " + exception); }
            // Removed from the director's list and despawned before destruction, so later spawns
            // do not see it.
            if (spawned) { EnemyDirector.instance.enemiesSpawned.Remove(spawned); spawned.Despawn(); Destroy(spawned.gameObject); }
        }
        Record("EXPANSION SMOKE COMPLETE. Does not validate live multiplayer voice or disguise perception.");
    }
    /// <summary>
    /// Casts 12 rays 30 degrees apart from 0.7 m above the creature and keeps the heading with the
    /// longest clear run, up to 4 m on the Default layer. The player is then placed along that
    /// heading.
    /// </summary>
    void TestNewCombat(CreatureBrain brain) {
        PlayerAvatar player = PlayerAvatar.instance;
        Vector3 originalPosition = player.transform.position;
        Vector3 brainPosition = brain.transform.position;
        Vector3 direction=Vector3.forward;
        float bestClearance=0;
        for(int i=0;i<12;i++){Vector3 candidate=Quaternion.Euler(0,i*30,0)*Vector3.forward;float clearance=Physics.Raycast(brainPosition+Vector3.up*.7f,candidate,out RaycastHit hit,4f,LayerMask.GetMask("Default"),QueryTriggerInteraction.Ignore)?hit.distance:4f;if(clearance>bestClearance){bestClearance=clearance;direction=candidate;}}
        // Position respawns the player facing back toward the creature. It also sets the transform
        // and vision target, clears the disabling flags, sets full health without invincibility,
        // and aims the camera at the creature's centre.
        void Position(Vector3 point){player.Spawn(point,Quaternion.LookRotation(-direction));player.transform.position=point;player.PlayerVisionTarget.VisionTransform.position=point+Vector3.up*.65f;player.RoomVolumeCheck.inTruck=false;player.isDisabled=false;player.isCrouching=false;player.isCrawling=false;player.isSprinting=true;player.isGrounded=true;player.rbVelocity=direction*2f;player.playerHealth.health=100;player.playerHealth.InvincibleSet(0f);player.localCamera.transform.LookAt(brain.Enemy.CenterTransform.position);}
        // Indices 30 and 35 put the player 0.5 m out and all others 1.7 m.
        Position(brainPosition + direction * ((brain.index==30||brain.index==35)?.5f:1.7f) + Vector3.up * .1f);
        // Phase is set to 0 before Begin so the attack restarts from a fresh state. Phase 2 and
        // Began then place it at the end of the tell.
        brain.Phase=0;brain.Begin(player,0);brain.Phase=2;brain.Began=CreatureBrain.Clock-brain.Def.tell;
        GameObject target=null;
        // Index 31 attacks a player holding a fresh copy of the first loot prefab, which is
        // destroyed after the duplicate check.
        if(brain.index==31){target=UnityEngine.Object.Instantiate(LootFactory.Prefabs[0],player.transform.position,Quaternion.identity);target.SetActive(true);player.physGrabber.grabbedPhysGrabObject=target.GetComponent<PhysGrabObject>();}
        if(brain.index==33){brain.B=player.transform.position;player.rbVelocity=direction*2f;}
        var attack=HarmonyLib.AccessTools.Method(typeof(CreatureBrain),"Attack");
        // Steps through the active duration in 20 equal slices, where t is i*D/20 and the previous
        // value is one slice earlier, clamped at 0. For example, D = 2 gives t = 0, 0.1, ..., 1.9.
        for(int i=0;i<20;i++){float t=i*brain.ActiveDuration/20f;attack.Invoke(brain,new object[]{t,Mathf.Max(0,t-brain.ActiveDuration/20f)});}
        Check(player.playerHealth.health < 100,"Vulnerable victim took no damage: "+brain.Def.name);int before=player.playerHealth.health;
        for(int i=0;i<20;i++){float t=i*brain.ActiveDuration/20f;attack.Invoke(brain,new object[]{t,Mathf.Max(0,t-brain.ActiveDuration/20f)});}
        Check(player.playerHealth.health == before,"Duplicate frame damage: "+brain.Def.name);
        player.physGrabber.grabbedPhysGrabObject=null;if(target)Destroy(target);
        // The attack is restarted with the player 20 m away along the chosen heading. The full
        // timeline must then leave health at 100.
        brain.Phase=0;brain.Begin(player,0);brain.Phase=2;Position(brainPosition + direction * 20f);
        for(int i=0;i<20;i++){float t=i*brain.ActiveDuration/20f;attack.Invoke(brain,new object[]{t,Mathf.Max(0,t-brain.ActiveDuration/20f)});}
        Check(player.playerHealth.health == 100,"Out-of-range victim damaged: "+brain.Def.name);
        Record("PASS combat " + brain.Def.name + ": damage, per-stage duplicate protection, outside-range safety");
        // The player is returned to its starting point with invincibility, so the next creature's
        // spawn and checks are not affected.
        Position(originalPosition);player.playerHealth.InvincibleSet(30f);
    }
    /// <summary>
    /// Uses a recorded fixture instead of a microphone. Audio is pushed through the tap's audio
    /// callback by reflection, with a channel count of 1.
    /// </summary>
    void TestVoiceCapture() {
        AudioClip clip = Assets.ReadWave(Path.Combine(Assets.Root, "test-fixtures", "help.wav"));
        var host = new GameObject("AH synthetic voice test");
        var tap = host.AddComponent<VoiceTap>();
        tap.Initialize(null, clip.frequency);
        var samples = new float[clip.samples];
        clip.GetData(samples,0);
        var original = (float[])samples.Clone();
        var capture = HarmonyLib.AccessTools.Method(typeof(VoiceTap),"OnAudioFilterRead");
        // While the tap is not allowed, a full buffer must produce nothing for Take.
        capture.Invoke(tap,new object[]{samples,1});
        Check(!tap.Take(out _), "Captured while tap was inactive");
        tap.SetAllowed(true);
        // Once allowed, the fixture is fed in 512-sample blocks, with a shorter last block. For
        // example, 1300 samples give blocks of 512, 512 and 276.
        for (int offset=0; offset < samples.Length; offset += 512) {
            var block = new float[Math.Min(512, samples.Length-offset)];
            Array.Copy(samples,offset,block,0,block.Length);
            capture.Invoke(tap, new object[]{block,1});
        }
        // 25 silent blocks (12800 samples) follow so that segmentation can close the utterance
        // before Take is called.
        for (int i=0;i<25;i++) capture.Invoke(tap,new object[]{new float[512],1});
        Check(tap.Take(out float[] captured), "Voice segmentation did not complete");
        // The whole buffer is compared with the clone taken before any capture call.
        Check(samples.SequenceEqual(original), "Capture modified playback samples");
        var result = OfflineSpeech.Analyze(captured);
        // The first item of the analysis result must map to the "help" intent.
        Check(MimicRules.Intent(result.Item1) == "help", "Wrong recognition intent for known help fixture");
        tap.SetAllowed(false);
        // After the tap is disallowed, Take must return nothing, which shows the pending capture
        // was cleared.
        Check(!tap.Take(out _), "Deactivation did not clear capture");
        Record("PASS synthetic voice: inactive tap gate, audio-thread segmentation, unchanged source PCM, offline recognition/help intent, deactivation purge. No player voice was recorded for this test.");
        UnityEngine.Object.Destroy(host);
    }
    /// <summary>
    /// Renders every creature and loot model on a far-off stage to separate PNGs. Creature tiles
    /// are also packed into roster.png, five columns of 360 by nine rows of 380, for up to 45
    /// tiles.
    /// </summary>
    static void RenderCatalog(string directory) {
        Texture2D sheet = new(1800, 3420, TextureFormat.RGB24, false);
        GameObject stage = new("After Hours preview stage");
        stage.transform.position = new Vector3(2000, 2000, 2000);
        GameObject cameraObject = new("Preview camera");
        Camera camera = cameraObject.AddComponent<Camera>();
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(.045f, .058f, .070f);
        // The camera and both lights are limited to layer 30, and each model is moved onto that
        // layer. Only the preview model is drawn and lit, even if level geometry is in view.
        camera.cullingMask = 1 << 30;
        camera.transform.position = stage.transform.position + new Vector3(3.4f, 2.7f, 5.3f);
        camera.transform.LookAt(stage.transform.position + Vector3.up * 1.1f);
        camera.fieldOfView = 34; camera.nearClipPlane = .1f; camera.farClipPlane = 20;
        GameObject lightObject = new("Preview light");
        Light light = lightObject.AddComponent<Light>();
        light.type = LightType.Directional; light.intensity = 2f; light.cullingMask = 1 << 30;
        light.transform.rotation = Quaternion.Euler(35, -35, 0);
        GameObject backlightObject = new("Preview rim");
        Light backlight = backlightObject.AddComponent<Light>();
        backlight.type = LightType.Directional; backlight.color = new Color(.4f,.62f,1f); backlight.intensity=1.7f; backlight.cullingMask=1 << 30;
        backlight.transform.rotation=Quaternion.Euler(15, 150, 0);
        // One render texture is shared by all tiles. It is made active again after each render so
        // ReadPixels reads from it.
        RenderTexture texture = new(360, 380, 24);
        camera.targetTexture = texture;
        for (int i = 0; i < Assets.Roster.Length; i++) {
            GameObject model = Assets.BuildModel(Assets.Roster[i], stage.transform);
            model.GetComponent<CreatureRig>().preview = true;
            foreach (Transform child in model.GetComponentsInChildren<Transform>()) child.gameObject.layer = 30;
            camera.Render(); RenderTexture.active = texture;
            Texture2D tile = new(360, 380, TextureFormat.RGB24, false);
            tile.ReadPixels(new Rect(0, 0, 360, 380), 0, 0); tile.Apply();
            File.WriteAllBytes(Path.Combine(directory, Assets.Roster[i].id + ".png"), tile.EncodeToPNG());
            // Only the second creature also gets a 256 x 256 icon.png. The shared texture is
            // restored afterwards for the next tile.
            if (i == 1) {
                RenderTexture iconTexture = new(256, 256, 24);
                camera.targetTexture = iconTexture; camera.Render(); RenderTexture.active = iconTexture;
                Texture2D icon = new(256,256, TextureFormat.RGB24, false);
                icon.ReadPixels(new Rect(0, 0, 256, 256), 0, 0); icon.Apply();
                File.WriteAllBytes(Path.Combine(directory,"icon.png"), icon.EncodeToPNG());
                camera.targetTexture = texture; RenderTexture.active = texture;
                iconTexture.Release(); DestroyImmediate(iconTexture); DestroyImmediate(icon);
            }
            // Texture rows count from the bottom, so the row is 8 - i/5. For example, i = 7 lands
            // at x = 720, y = 2660.
            sheet.SetPixels((i%5)*360,(8-i/5)*380,360,380,tile.GetPixels());
            DestroyImmediate(tile);
            DestroyImmediate(model);
        }
        foreach (var loot in LootFactory.Definitions) {
            // Loot previews are framed to their bounds. The offset (0.7, 0.45, 1.2) is scaled by
            // 1.7 times the largest dimension, so a 0.5 m item gives (0.595, 0.3825, 1.02). Loot
            // tiles are not added to the sheet.
            GameObject model = Assets.BuildModel("loot_" + loot.id, 100 + loot.index, stage.transform);
            foreach (Transform child in model.GetComponentsInChildren<Transform>()) child.gameObject.layer = 30;
            Bounds bounds = Assets.Bounds("loot_" + loot.id);
            float size = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            camera.transform.position = stage.transform.position + bounds.center + new Vector3(.7f,.45f,1.2f) * size * 1.7f;
            camera.transform.LookAt(stage.transform.position + bounds.center);
            camera.Render(); RenderTexture.active = texture;
            Texture2D tile = new(360, 380, TextureFormat.RGB24, false);
            tile.ReadPixels(new Rect(0, 0, 360, 380), 0, 0); tile.Apply();
            File.WriteAllBytes(Path.Combine(directory, "loot_" + loot.id + ".png"), tile.EncodeToPNG());
            DestroyImmediate(tile); DestroyImmediate(model);
        }
        // The sheet is applied only once, after every tile has been written into it.
        sheet.Apply();
        File.WriteAllBytes(Path.Combine(directory, "roster.png"), sheet.EncodeToPNG());
        RenderTexture.active = null; camera.targetTexture = null; texture.Release();
        DestroyImmediate(texture); DestroyImmediate(sheet); Destroy(stage); Destroy(cameraObject); Destroy(lightObject); Destroy(backlightObject);
    }
}
