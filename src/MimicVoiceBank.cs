using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace AfterHours;

internal static class MimicRules {
  internal const string VoiceProtocol = "1.1.10"; internal static bool SupportsVoice(string? version) => version == VoiceProtocol;
  // A mimic is never the observer and never a dead player.  The identity also stays
  // outside 12m of both that player and the observer and outside the observer's screen.
  internal static bool SafeIdentity(int candidate, int observer, bool alive,
      float distanceToObserver, float distanceToMimic, bool visible) =>
    candidate != observer && alive && distanceToObserver > 12f &&
    distanceToMimic > 12f && !visible;
  internal static int Choose(int[] eligible, int observerRank, int mimicSeed) =>
    eligible.Length == 0 ? -1 : eligible.OrderBy(x => x).ToArray()[
      (int)((Math.Abs(mimicSeed) + (long)observerRank) % eligible.Length)];

  // Return distinct identities whenever enough exist.  Augmenting matching means a
  // crowded room still makes as many mimics distinct as the candidate graph allows.
  internal static int[] AssignIdentities(int[][] eligible, int seed) {
    var owner = new Dictionary<int, int>();
    var result = Enumerable.Repeat(-1, eligible.Length).ToArray();
    bool Assign(int observer, HashSet<int> seen) {
      var ids = eligible[observer].Distinct().OrderBy(id => id).ToArray();
      for (var offset = 0; offset < ids.Length; offset++) {
        // Each observer starts its search at a seed-dependent rotation of its sorted ids. For
        // example, seed 7, observer 1 and 3 ids start at index (7 + 1) % 3 = 2, then wrap to 0 and
        // 1.
        var id = ids[(offset + (int)((Math.Abs(seed) + observer) % ids.Length)) % ids.Length];
        if (!seen.Add(id)) continue;
        // Augmenting step: a taken id is still granted if its current owner can be moved to
        // another id it has not yet tried. The shared seen set stops cycles within one search.
        if (!owner.TryGetValue(id, out var current) || Assign(current, seen)) {
          owner[id] = observer; result[observer] = id; return true;
        }
      }
      return false;
    }
    // Each observer gets a fresh seen set; an observer left with no free id keeps -1 in the
    // result.
    for (var observer = 0; observer < eligible.Length; observer++) Assign(observer, new HashSet<int>());
    return result;
  }

  /// <summary>
  /// Padding with spaces lets each phrase match only on whole words, so "hi" does not match inside
  /// "this".
  /// </summary>
  internal static string Intent(string text) { var t = " " + text.ToLowerInvariant().Trim() + " ";
    // Negated phrases are checked before every other list, so "don't run" is danger and never
    // reaches the handoff or reply tests.
    foreach (var word in new[]{" don't "," do not "," never "," not here "," not safe "})
      if (t.Contains(word)) return "danger";
    foreach (var word in new[]{" watch out "," behind you "," careful "," run "," monster "," danger "}) if (t.Contains(word)) return "danger";
    foreach (var word in new[]{" catch "," here you go "," ready "," take this "}) if (t.Contains(word)) return "handoff";
    foreach (var word in new[]{" help "," heavy "," carry "," lift "}) if (t.Contains(word)) return "help";
    foreach (var word in new[]{" over here "," come here "," this way "," found "," look at "," grab "," money "," loot "}) if (t.Contains(word)) return "loot";
    foreach (var word in new[]{" where "," anyone "," you there "}) if (t.Contains(word)) return "question";
    foreach (var word in new[]{" hello "," hey "," hi "," guys "}) if (t.Contains(word)) return "greeting";
    // Short acknowledgements count as a reply only in utterances of at most five words; longer
    // ones fall through to unknown.
    if (new[]{" okay "," ok "," yeah "," wait "," yes "," no "}.Any(t.Contains) && t.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 5) return "reply";
    return "unknown"; }

  /// <summary>
  /// The minimum age of 5s keeps a clip from replaying right after it was spoken. The 35s gap and
  /// the two-use cap limit repetition.
  /// </summary>
  internal static bool Usable(string intent, string wanted, float age, float sinceLastUse, int uses, float confidence) =>
    intent == wanted && age >= 5f && age < 300f && sinceLastUse >= 35f && uses < 2 && confidence >= .6f;
}

public sealed class MimicVoiceBank : MonoBehaviour {
  sealed class Entry { public int actor, uses; public AudioClip clip; public string intent; public float captured, used = -1000f, confidence; }
  sealed class Result { public int actor, epoch; public float[] pcm; public string intent; public float confidence; }
  static readonly List<Entry> clips = new(); static readonly ConcurrentQueue<Result> results = new();
  // Voice ownership is tracked by Photon actor, so a player who leaves cannot donate
  // a stale clip.  Completed buffers are copied from the realtime audio thread into a
  // Unity AudioClip on the main thread.
  static readonly Dictionary<int, VoiceTap> taps = new();
  static readonly List<AudioSource> playback = new(); static int epoch, pending; float poll; bool inRoom; object? previousRoom;
  static bool SupportedActor(int actor) => PhotonNetwork.InRoom && PhotonNetwork.PlayerList.Any(p => p.ActorNumber == actor && MimicRules.SupportsVoice(p.CustomProperties["ah.version"] as string));

  void Update() {
    if (Time.unscaledTime < poll) return; poll = Time.unscaledTime + .1f;
    var room = PhotonNetwork.InRoom;
    // A different room object, or leaving the room, wipes everything. Clips never cross sessions.
    if (!ReferenceEquals(previousRoom, PhotonNetwork.CurrentRoom) || (!room && inRoom)) ClearAll();
    previousRoom = PhotonNetwork.CurrentRoom; inRoom = room;
    foreach (var item in taps.ToArray()) { var tap = item.Value; if (!tap) taps.Remove(item.Key);
      else { var allowed = SupportedActor(item.Key) && tap.Voice && tap.Voice!.playerAvatar && !tap.Voice.playerAvatar!.isDisabled;
        // Inspect the game's selected audio source rather than guessing from transform
        // muting.  A muted, zero-volume or lobby source cannot enter this reservoir.
        allowed &= tap.Voice && tap.Voice!.audioSource && !tap.Voice!.audioSource!.mute && tap.Voice!.audioSource!.volume > .001f && !tap.Voice!.inLobbyMixer;
        tap.SetAllowed(allowed); if (allowed && tap.Take(out var pcm)) Submit(item.Key, pcm!); } }
    foreach (var entry in clips.ToArray()) if (!SupportedActor(entry.actor) || Time.unscaledTime - entry.captured > 300f) Remove(entry);
    if (room && RunManager.instance) foreach (var voice in RunManager.instance.voiceChats) {
      if (!voice || !voice.photonView || voice.photonView.IsMine || !voice.audioSource) continue; var actor = voice.photonView.OwnerActorNr;
      if (!SupportedActor(actor)) continue;
      // The tap sits on the remote player's voice source.
      // A source can be reused for another player; keep its actor attached to it.
      if (!taps.TryGetValue(actor, out var existing) || !existing) { var tap = voice.audioSource!.gameObject.GetComponent<VoiceTap>() ?? voice.audioSource!.gameObject.AddComponent<VoiceTap>(); tap.Initialize(voice, AudioSettings.outputSampleRate); taps[actor] = tap; } }
    while (results.TryDequeue(out var done)) {
      // Results from an earlier epoch, a departed actor, or with low confidence are wiped here.
      // The worker may have queued them before ClearAll ran.
      if (done.epoch != epoch || !SupportedActor(done.actor) || done.intent == "unknown" || done.confidence < .6f) { Array.Clear(done.pcm, 0, done.pcm.Length); continue; }
      // Rate and channel count match the 16 kHz mono output of VoiceTap.
      var clip = AudioClip.Create("AH session voice", done.pcm.Length, 1, 16000, false); clip.SetData(done.pcm, 0); Array.Clear(done.pcm, 0, done.pcm.Length);
      clips.Add(new Entry{ actor = done.actor, clip = clip, intent = done.intent, confidence = done.confidence, captured = Time.unscaledTime });
      // Each speaker keeps only a short queue of current-session clips.
      while (clips.Count(e => e.actor == done.actor) > 10 || clips.Where(e => e.actor == done.actor).Sum(e => e.clip.length) > 30f) Remove(clips.First(e => e.actor == done.actor));
      // The global cap of 60 evicts in insertion order, whoever the speaker is.
      while (clips.Count > 60) Remove(clips[0]); }
  }

  static void Remove(Entry e) { foreach (var source in playback.Where(s => s && s.clip == e.clip)) { source.Stop(); source.clip = null; }
    if (e.clip) Destroy(e.clip); clips.Remove(e); }
  internal static void ClearAll() {
    // A restart/new seed must not leave a callback from the previous world able to add
    // "old" clips into the fresh session.  Background work still holds only its buffer.
    Interlocked.Increment(ref epoch);
    foreach (var tap in taps.Values) if (tap) tap.SetAllowed(false);
    foreach (var entry in clips.ToArray()) Remove(entry);
    foreach (var source in playback) if (source) { source.Stop(); source.clip = null; }
    while (results.TryDequeue(out var result)) Array.Clear(result.pcm, 0, result.pcm.Length); }
  void OnDestroy() { ClearAll(); }
  static void Submit(int actor, float[] samples) {
    // At most two recognitions are in flight. Extra snippets are wiped and dropped rather than
    // queued.
    if (Interlocked.Increment(ref pending) > 2) { Interlocked.Decrement(ref pending); Array.Clear(samples, 0, samples.Length); return; }
    var generation = epoch;
    ThreadPool.QueueUserWorkItem(_ => {
      // Epoch is checked before and after the slow recognition, so a ClearAll during either phase
      // discards the buffer.
      try { if (generation != epoch) { Array.Clear(samples, 0, samples.Length); return; }
        var (text, confidence) = OfflineSpeech.Analyze(samples);
        if (generation == epoch) results.Enqueue(new Result{ actor = actor, epoch = generation, pcm = samples, intent = MimicRules.Intent(text), confidence = confidence });
        else Array.Clear(samples, 0, samples.Length); }
      catch (Exception) { Array.Clear(samples, 0, samples.Length); }
      finally { Interlocked.Decrement(ref pending); } });
  }

  internal static bool TryPlay(int actor, string context, AudioSource source) {
    if (actor < 0 || !source || !SupportedActor(actor)) return false;
    // Playback is refused while any real speaker is talking within 14m of the source, so the copy
    // never overlaps the real voice nearby.
    if (RunManager.instance && RunManager.instance.voiceChats.Any(v => v && v.isTalking && v.playerAvatar && Vector3.Distance(v.playerAvatar!.transform.position, source.transform.position) < 14f)) return false;
    var entry = clips.Where(e => e.actor == actor && MimicRules.Usable(e.intent, context, Time.unscaledTime - e.captured, Time.unscaledTime - e.used, e.uses, e.confidence))
      .OrderByDescending(e => e.confidence - e.uses * .2f + Mathf.Min(60f, Time.unscaledTime - e.used) * .001f).FirstOrDefault();
    if (entry == null) return false;
    // Muted chat speakers do not donate.
    var speaker = RunManager.instance ? RunManager.instance.voiceChats.FirstOrDefault(v => v && v.photonView.OwnerActorNr == actor) : null;
    if (!speaker || !speaker.audioSource || speaker.audioSource!.mute || speaker.toggleMute) return false;
    // Gameplay-sized SFX must be routed through gameplay mixers and scale.  The
    // donor's microphone channel is used, so speech cannot pop out at full UI gain.
    source.outputAudioMixerGroup = speaker.mixerMicrophoneSound; source.volume = Plugin.Volume.Value; source.pitch = 1f;
    source.clip = entry.clip; source.Play(); entry.used = Time.unscaledTime; entry.uses++;
    // Sources are remembered so that Remove and ClearAll can stop a clip before destroying it.
    if (!playback.Contains(source)) playback.Add(source); playback.RemoveAll(s => !s); return true;
  }
  internal static string Status => "Automatic voice mimicry / " + clips.Count + " usable session clips / recognizer " + OfflineSpeech.Status;
}

public sealed class VoiceTap : MonoBehaviour {
  internal PlayerVoiceChat? Voice;
  // This is the only state read by OnAudioFilterRead.  A multi-channel source is
  // averaged to mono before storage to stay memory-bounded.
  const int Capacity = 96000; // six seconds at 16 kHz
  readonly object gate = new(); readonly float[] buffer = new float[Capacity]; readonly float[] preroll = new float[1600];
  double step = 3.0, cursor; float[]? completed; int count, preCount, preCursor, silence; bool allowed, overflow, started; float floor = .002f;
  /// <summary>
  /// Step is source frames per stored sample. At 48000 Hz it is 3, so every third frame is kept,
  /// with no filtering. Rates below 16 kHz are clamped to step 1.
  /// </summary>
  internal void Initialize(PlayerVoiceChat voice, int rate) { Voice = voice; step = Math.Max(1d, rate / 16000d); }
  internal void SetAllowed(bool value) { lock (gate) { if (allowed == value) return; allowed = value; if (!value) {
    // Stop before clearing the realtime work vector, then drop any completed
    // snippet.  Muting the source therefore empties its reservoir.
    Array.Clear(buffer, 0, buffer.Length); Array.Clear(preroll, 0, preroll.Length);
    if (completed != null) Array.Clear(completed, 0, completed.Length);
    completed = null; count = preCount = preCursor = silence = 0; started = overflow = false; cursor = 0; } } }
  /// <summary>
  /// Ownership of the completed array passes to the caller; the tap keeps no reference to it.
  /// </summary>
  internal bool Take(out float[]? samples) { lock (gate) { samples = completed; completed = null; return samples != null; } }
  void OnDisable() { SetAllowed(false); }
  // Runs on Unity's realtime audio thread.  No Unity object is touched.  Speech
  // snippets are cut at a pause and bounded to about 0.75-5 seconds.
  void OnAudioFilterRead(float[] data, int channels) {
    lock (gate) {
    if (!allowed || channels < 1) return;
    double sum = 0; int frames = data.Length / channels;
    // The level is measured on the first channel only.
    for (var i = 0; i < frames; i++) { var v = data[i * channels]; sum += v * v; }
    var level = (float)Math.Sqrt(sum / Math.Max(1, frames));
    // The activity floor adapts only while no clip is being recorded.
    var voiced = level > Math.Max(.006f, floor * 3f);
    // The floor follows quiet input slowly, with each sample capped at .004, so it never rises
    // past that value and voiced needs at least .006.
    if (!started && !voiced) floor = floor * .98f + Math.Min(level, .004f) * .02f;
    if (voiced && !started && !overflow) {
      // Keep the opening word in the clip with a short preroll.
      started = true; count = 0;
      // The preroll holds 1600 samples (0.1s). It is read oldest first, starting preCount slots
      // behind the write cursor.
      for (var i = 0; i < preCount; i++) buffer[count++] = preroll[(preCursor - preCount + i + preroll.Length) % preroll.Length];
    }
    while (cursor < frames) {
      var sourceFrame = (int)cursor; float mono = 0;
      for (var c = 0; c < channels; c++) mono += data[sourceFrame * channels + c]; mono /= channels;
      preroll[preCursor] = mono; preCursor = (preCursor + 1) % preroll.Length; preCount = Math.Min(preCount + 1, preroll.Length);
      // A take that fills all six seconds is abandoned, and no new take starts until a pause
      // clears the overflow.
      if (started && !overflow) { if (count < buffer.Length) buffer[count++] = mono; else { overflow = true; started = false; count = 0; } }
      cursor += step; }
    // Keeps the fractional cursor so that sampling stays even across callbacks.
    cursor -= frames;
    // Silence is counted in 16 kHz samples, so 4800 is 0.3s.
    silence = voiced ? 0 : silence + (int)(frames / step);
    if (silence >= 4800) {
      // At least 0.3s pause ends the snippet.  It must be about 0.75-5 seconds.
      if (started && count > 12000 && count < Capacity - 16000 && completed == null) {
        // Trailing silence is trimmed, keeping 800 samples (50ms). For example, count 20000 and
        // silence 4800 leave 16000.
        var usable = Math.Max(0, count - silence + 800); completed = new float[usable]; Array.Copy(buffer, completed, usable);
      }
      if (started || overflow) Array.Clear(buffer, 0, buffer.Length);
      started = overflow = false; count = 0; silence = 0;
    }
    }
  }
}

static class OfflineSpeech {
  static readonly object gate = new(); static IntPtr model; static bool failed;
  internal static string Status = "idle";
  [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError=true)] static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
  [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)] static extern void vosk_set_log_level(int level);
  [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr vosk_model_new([MarshalAs(UnmanagedType.LPStr)] string path);
  [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr vosk_recognizer_new(IntPtr m, float sampleRate);
  [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)] static extern void vosk_recognizer_set_words(IntPtr r, int words);
  [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)] static extern int vosk_recognizer_accept_waveform(IntPtr r, byte[] data, int length);
  [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)] static extern IntPtr vosk_recognizer_final_result(IntPtr r);
  [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)] static extern void vosk_recognizer_free(IntPtr r);

  internal static string? Root;
  internal static (string text, float confidence) Analyze(float[] pcm) { lock (gate) {
    // After one failure the recognizer is never retried; every later call returns an empty text
    // with confidence 0.
    if (failed) return ("", 0); try {
      // Only the final transcript and its mean word confidence are used.
      if (model == IntPtr.Zero) { Status = "loading";
        // The dependencies are loaded in this order before libvosk, so that they are already in
        // memory when libvosk is loaded.
        foreach (var lib in new[]{"libwinpthread-1.dll","libgcc_s_seh-1.dll","libstdc++-6.dll","libvosk.dll"}) if (LoadLibraryEx(Path.Combine(Root!, lib), IntPtr.Zero, 8) == IntPtr.Zero) throw new InvalidOperationException("Cannot load "+lib);
        vosk_set_log_level(-1); model = vosk_model_new(Path.Combine(Root!, "vosk-model-small-en-us-0.15")); if (model == IntPtr.Zero) throw new InvalidOperationException("Offline model missing");
        Status = "ready"; }
      var recognizer = vosk_recognizer_new(model, 16000); if (recognizer == IntPtr.Zero) return ("", 0); var bytes = new byte[pcm.Length * 2];
      // Clamping before scaling keeps out-of-range samples from wrapping the short. The bytes are
      // 16-bit little-endian PCM.
      try { for (var i=0;i<pcm.Length;i++) { var value = (short)(Math.Max(-1f, Math.Min(1f, pcm[i])) * 32767); bytes[i*2]=(byte)value; bytes[i*2+1]=(byte)(value>>8); }
        vosk_recognizer_set_words(recognizer, 1); vosk_recognizer_accept_waveform(recognizer, bytes, bytes.Length);
        var json = JObject.Parse(Marshal.PtrToStringAnsi(vosk_recognizer_final_result(recognizer)) ?? "{}"); var words = json["result"] as JArray;
        // Confidence is the mean of per-word conf values; no words means 0, which fails the .6
        // threshold.
        var confidence = words != null && words.Count > 0 ? (float)words.Average(w => (double?)w["conf"] ?? 0) : 0;
        return ((string?)json["text"] ?? "", confidence);
      } finally { Array.Clear(bytes,0,bytes.Length); vosk_recognizer_free(recognizer); }
    } catch (Exception) { failed = true; Status = "unavailable"; return ("", 0); } } }
}
