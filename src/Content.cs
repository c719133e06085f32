/*
 * Procedural attack animation and effects for creatures: pose curves, per-attack lookup tables,
 * and pooled primitive geometry. AttackPose turns an attack index, mode, phase and elapsed time
 * into an offset, rotation and scale. Its draw and strike weights come from the Durations and
 * Beats tables, or from CloseCombatRules when the mode is not 0. AttackPresentationRules maps the
 * same 0–41 indices to visual names and flags. AttackVisual reads its CreatureBrain every frame
 * and rebuilds that frame's motes and thread from a reusable pool. Burst spawns short-lived Debris
 * cubes that move themselves until they are destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace AfterHours
{
    static class AttackPose
    {
        /// <summary>
        /// Smoothstep of the input clamped to 0..1, so the curve is flat at both ends: Ease(0.5) is
        /// 0.5 and Ease(0.25) is 0.15625.
        /// </summary>
        internal static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }
        /// <summary>
        /// Returns a 0..1 bump that rises over up to 0.14 s before peak and falls over up to 0.38 s
        /// after it, with both ends clipped to 0..duration. For peak .14 and duration 1.0 the bump
        /// runs 0 → .52, so t=.07 and t=.33 both give 0.5.
        /// </summary>
        internal static float Pulse(float t, float peak, float duration)
        {
            float start = Mathf.Max(0f, peak - 0.14f);
            float end = Mathf.Min(duration, peak + 0.38f);
            // The Max(0.01) guards stop a division by zero when peak is 0 or lies at or past
            // duration. Times outside the window clamp to 0 inside Ease.
            return t <= peak
                ? Ease((t - start) / Mathf.Max(0.01f, peak - start))
                : 1f - Ease((t - peak) / Mathf.Max(0.01f, end - peak));
        }

        // Action index -> pose family. Non-classic modes map through
        // CloseCombatRules.Consequence.
        internal static int Family(int index, int mode)
        {
            if (mode == 0) return Families[index];
            if (mode == 4) return 5;
            switch (CloseCombatRules.Consequence(index))
            {
                case 0: return 0;
                case 1: return 5;
                case 2: return 7;
                case 3: return 4;
                case 4: return 8;
                case 5: return 9;
                default: return 6;
            }
        }
        /// <summary>
        /// Phase 1 makes draw follow the windup progress and leaves strike at 0. Phase 2 fades draw
        /// out just after the first beat and takes strike as the highest Pulse over all beats. Any
        /// other phase leaves both weights at 0.
        /// </summary>
        internal static void Weights(int index, int mode, int phase, float progress, float time,
            out float draw, out float strike)
        {
            draw = 0f;
            strike = 0f;
            if (phase == 1) { draw = Ease(progress); return; }
            if (phase != 2) return;
            // Mode 0 reads the per-index tables. Other modes get their length from
            // CloseCombatRules and use fixed beats: two (.16 and .76) for mode 3, one (.16)
            // otherwise.
            float end = mode == 0 ? Durations[index] :
                CloseCombatRules.Duration(index, mode);
            float priorBeat = mode == 0 ? Beats[index][0] : 0.16f;
            // The fade lasts the first beat plus 0.04 s, but never less than 0.08 s. For index 0
            // (beat .14) draw reaches 0 at t=.18.
            draw = 1f - Ease(time / Mathf.Max(0.08f, priorBeat + 0.04f));
            float[] beats = mode == 0 ? Beats[index]
                : mode == 3 ? new float[] { 0.16f, 0.76f }
                : new float[] { 0.16f };
            foreach (float beat in beats) strike = Mathf.Max(strike, Pulse(time, beat, end));
        }
        /// <summary>
        /// Offset is in local units and angles are in degrees. Only families 3 and 8 change scale.
        /// </summary>
        internal static void Evaluate(int index, int mode, int phase, float progress, float time,
            out Vector3 offset, out Vector3 angles, out Vector3 scale)
        {
            offset = Vector3.zero; angles = Vector3.zero; scale = Vector3.one;
            // An out-of-range index or phase 0 returns the identity pose, so callers can apply the
            // result without checking.
            if (index < 0 || index >= Families.Length || phase == 0) return;
            float draw, strike;
            Weights(index, mode, phase, progress, time, out draw, out strike);
            // Small per-index variation: sway runs from 0.85 to 1.15 and magnitude from 0.85 to
            // 1.09. Index 12 gives sway 1.0 and magnitude 1.05.
            float sway = 0.85f + index % 5 * 0.075f;
            float magnitude = 0.85f + index % 7 * 0.04f;
            switch (Family(index, mode)) {
                case 0: // anchored lunge
                    offset = new Vector3(0f, -draw * 0.09f, -draw * 0.08f + strike * 0.14f);
                    angles.x = -draw * 13f + strike * 18f;
                    break;
                case 1: // crouch spring
                    offset.y = draw * 0.09f - strike * 0.065f;
                    angles.x = -draw * 11f + strike * 16f;
                    break;
                case 2: // overhead arc
                    angles.x = -draw * 7f + strike * 12f;
                    angles.z = draw * 5f - strike * 7f;
                    break;
                case 3: // inhale / volatile swell
                    scale = new Vector3(1f + draw * 0.07f, 1f + draw * 0.055f, 1f + draw * 0.06f);
                    angles.x = -draw * 8f + strike * 13f;
                    break;
                case 4: // wide horizontal sweep
                    angles.y = -draw * 26f + strike * 38f;
                    angles.z = -draw * 8f + strike * 11f;
                    break;
                case 5: // low poke
                    offset.y = -draw * 0.12f + strike * 0.1f;
                    angles.x = draw * 12f - strike * 15f;
                    break;
                case 6: // compact crossing
                    angles.x = -draw * 12f + strike * 18f;
                    angles.z = draw * 12f - strike * 16f;
                    offset.z = strike * 0.1f;
                    break;
                case 7: // forward grapple
                    angles.x = -draw * 18f + strike * 23f;
                    angles.y = -draw * 12f + strike * 16f;
                    offset.y = draw * 0.07f - strike * 0.04f;
                    break;
                case 8: // wide covering stance
                    scale = new Vector3(1f + draw * 0.1f, 1f + draw * 0.05f, 1f + draw * 0.08f);
                    angles.x = -draw * 10f + strike * 22f;
                    break;
                case 9: // brace then break
                    angles.x = draw * 8f - strike * 9f;
                    angles.z = -draw * 6f + strike * 12f;
                    break;
                case 10: // careful hesitation
                    angles.z = -draw * 9f;
                    break;
            }
            // Scale is deliberately left unmultiplied. Only translation and rotation carry the
            // per-index variation.
            offset *= sway; angles *= magnitude;
        }

        /// <summary>
        /// Families, Durations and Beats are parallel tables with 42 entries each, indexed by
        /// action. Evaluate's range check uses Families.Length for all three.
        /// </summary>
        internal static readonly int[] Families = {
            0,3,7,4,2,3,4,0,0,5,1,2,7,0,8,4,
            2,9,5,1,0,7,4,3,0,4,4,3,4,1,5,4,
            2,2,3,0,2,10,6,6,6,6
        };

        /// <summary>
        /// Length in seconds of the strike phase for mode 0. It bounds the fall of each Pulse.
        /// </summary>
        internal static readonly float[] Durations = {
            1.0f,2.6f,1.7f,3.0f,.45f,.7f,1.0f,1.0f,
            .9f,1.0f,1.0f,.6f,2.7f,.8f,2.3f,1.2f,
            1.3f,3.0f,1.6f,1.9f,.8f,2.6f,2.5f,1.0f,
            .85f,.55f,1.4f,2.0f,.7f,2.5f,2.1f,1.1f,
            2.0f,1.2f,2.2f,1.8f,3.5f,3.2f,.7f,1.5f,
            1.6f,1.2f
        };

        /// <summary>
        /// Strike peak times in seconds for each action in mode 0. The first entry also sets how
        /// long the draw weight takes to fade.
        /// </summary>
        internal static readonly float[][] Beats = {
            new[]{.14f},
            new[]{.2f,.75f,1.3f},
            new[]{.1f},
            new[]{.14f}, new[]{.09f}, new[]{.12f}, new[]{.14f}, new[]{.14f},
            new[]{.14f},
            new[]{.2f},
            new[]{.14f}, new[]{.14f},
            new[]{.08f,.42f,.76f},
            new[]{.14f},
            new[]{1.35f},
            new[]{.12f,.67f},
            new[]{.14f}, new[]{1.65f},
            new[]{.18f,.68f,1.18f},
            new[]{.1f,.65f,1.2f},
            new[]{.14f},
            new[]{.12f,.34f,.56f},
            new[]{.14f}, new[]{.14f}, new[]{.14f},
            new[]{.12f}, new[]{.12f,.9f},
            new[]{.14f}, new[]{.14f}, new[]{.14f},
            new[]{.12f,.82f,1.52f},
            new[]{.14f}, new[]{.14f}, new[]{.14f},
            new[]{.12f,1.3f},
            new[]{.14f},
            new[]{.1f,.9f,1.7f},
            new[]{.4f}, new[]{.14f}, new[]{.55f}, new[]{.24f}, new[]{.2f}
        };
    }

    static class AttackPresentationRules
    {
        /// <summary>
        /// Index 0–41 gives a name. Anything else gives an empty string.
        /// </summary>
        internal static string Visual(int i)
        {
            switch (i)
            {
                case 0: return "tether";
                case 1: return "breath";
                case 2: return "bomb";
                case 3: return "tripwire";
                case 4: return "beam";
                case 5: return "chorus";
                case 6: return "hook";
                case 7: return "body-ram";
                case 8: return "body-lunge";
                case 9: return "eruption";
                case 10: return "body-verdict";
                case 11: return "binding-tape";
                case 12: return "bomb-volley";
                case 13: return "body-pounce";
                case 14: return "suction";
                case 15: return "body-pendulum";
                case 16: return "ink-spray";
                case 17: return "scrap-vortex";
                case 18: return "body-hop";
                case 19: return "memory-stamp";
                case 20: return "body-lunge";
                case 21: return "seed-bombs";
                case 22: return "movement-tether";
                case 23: return "light-shards";
                case 24: return "body-dash";
                case 25: return "body-sweep";
                case 26: return "stomp-debris";
                case 27: return "furnace-breath";
                case 28: return "body-lunge";
                case 29: return "grass-growth";
                case 30: return "body-zigzag";
                case 31: return "body-cargo";
                case 32: return "brick-projectile";
                case 33: return "physical-panels";
                case 34: return "reversal-cards";
                case 35: return "body-drift";
                case 36: return "panel-projectiles";
                case 37: return "wind-debris";
                case 38: return "body-backhand";
                case 39: return "body-clap";
                case 40: return "crossing-cords";
                case 41: return "body-ambush";
                default: return "";
            }
        }

        /// <summary>
        /// True exactly for the indices whose Visual name does not begin with "body-". The 16 body
        /// attacks return false.
        /// </summary>
        internal static bool RequiresDetachedGeometry(int i)
        {
            switch (i)
            {
                case 0: case 1: case 2: case 3: case 4: case 5:
                case 6: case 9: case 11: case 12: case 14: case 16:
                case 17: case 19: case 21: case 22: case 23: case 26:
                case 27: case 29: case 32: case 33: case 34: case 36:
                case 37: case 40:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// True for the whole 0–41 range covered by the tables and false outside it.
        /// </summary>
        internal static bool HasStagedAudio(int i)
        {
            return i >= 0 && i < 42;
        }
    }
    /// <summary>
    /// Frame-by-frame effect renderer for one creature's attack. Brain must be set before Update
    /// does anything. Each frame, draw calls claim motes from the pool in order through the used
    /// counter. Motes left unclaimed by the end of the frame are hidden, not destroyed.
    /// </summary>
    public sealed class AttackVisual : MonoBehaviour
    {
        /// <summary>
        /// Pooled primitives owned by this component and parented under it. The slot order matches
        /// the draw order within a frame.
        /// </summary>
        readonly List<Transform> motes = new List<Transform>();
        LineRenderer strand;
        internal CreatureBrain Brain;
        int used;
        /// <summary>
        /// Hides every pooled object without resetting used. Update resets used itself before
        /// drawing again.
        /// </summary>
        public void Clear()
        {
            foreach (Transform mote in motes) if (mote) mote.gameObject.SetActive(false);
            if (strand) strand.enabled = false;
        }
        /// <summary>
        /// Creates the single LineRenderer on first use and then reuses it, so only one thread can
        /// show per frame. The last call wins.
        /// </summary>
        void Strand(Vector3 from, Vector3 to, float width, bool taut = false)
        {
            if (!strand)
            {
                var go = new GameObject("Physical thread"); go.transform.SetParent(transform, false);
                strand = go.AddComponent<LineRenderer>();
                strand.sharedMaterial = Assets.Material(new Color(.72f, .38f, .46f), true, .02f, .82f, 22);
                strand.numCapVertices = 4; strand.numCornerVertices = 3; strand.useWorldSpace = true;
            }
            strand.enabled = true; strand.widthMultiplier = width;
            strand.positionCount = taut ? 7 : 2;
            if (!taut) { strand.SetPosition(0, from); strand.SetPosition(1, to); return; }
            // With taut set, the line is split into seven points that sag along a half sine. Sag
            // is 5.5% of the span, clamped to .035–.24: a 2-unit span sags .11 and a 10-unit span
            // sags .24.
            float sag = Mathf.Clamp(Vector3.Distance(from, to) * .055f, .035f, .24f);
            for (int i = 0; i < 7; i++)
            {
                float t = i / 6f;
                strand.SetPosition(i, Vector3.Lerp(from, to, t) + Vector3.down * (Mathf.Sin(t * Mathf.PI) * sag));
            }
        }
        void Mote(Vector3 position, Vector3 scale, bool angular = false, Quaternion? rotation = null)
        {
            // A pooled mote of the other shape is replaced, so a bomb drawn after debris stays a
            // sphere and a strip stays a cube.
            bool other = used < motes.Count && motes[used].GetComponent<MeshFilter>().sharedMesh.name != (angular ? "Cube" : "Sphere");
            if (other) { Destroy(motes[used].gameObject); motes.RemoveAt(used); }
            if (other || used >= motes.Count)
            {
                var go = GameObject.CreatePrimitive(angular ? PrimitiveType.Cube : PrimitiveType.Sphere);
                Destroy(go.GetComponent<Collider>());
                go.name = "After Hours material particle"; go.transform.SetParent(transform, false);
                // The creature's hex color is darkened to 70% for the mote material.
                Color color; ColorUtility.TryParseHtmlString("#" + Brain.Def.color, out color);
                var r = go.GetComponent<Renderer>(); r.sharedMaterial = Assets.Material(color * .7f, false, .08f, .7f);
                r.shadowCastingMode = ShadowCastingMode.Off;
                // Insert at the used slot, not at the end, so a replacement keeps its position in
                // the frame order.
                motes.Insert(used, go.transform);
            }
            Transform t = motes[used++]; t.gameObject.SetActive(true); t.position = position;
            t.rotation = rotation ?? Quaternion.identity; t.localScale = scale;
        }
        /// <summary>
        /// Draws a thin cube stretched along the segment and centred on its midpoint. Segments
        /// shorter than 0.01 units are skipped.
        /// </summary>
        void Strip(Vector3 from, Vector3 to, float width)
        {
            Vector3 segment = to - from;
            if (segment.sqrMagnitude < .0001f) return;
            Mote((from + to) * .5f, new Vector3(width, width, segment.magnitude), true,
                Quaternion.LookRotation(segment.normalized, Vector3.up));
        }
        /// <summary>
        /// Phase 0 or 3, a missing brain, or a non-combat brain clears everything. Phase 1 stages
        /// the windup and phase 2 plays the active part.
        /// </summary>
        void Update()
        {
            if (!Brain || !Brain.IsCombat || Brain.Phase == 0 || Brain.Phase == 3) { Clear(); return; }
            used = 0;
            if (strand) strand.enabled = false;
            bool staging = Brain.Phase == 1;
            // Time since the windup ended, held at 0 during staging.
            float local = Mathf.Max(0f, Brain.Age - Brain.Windup);
            Vector3 mouth = Brain.Origin + Vector3.up * .65f, forward = Brain.Forward;
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            int action = Brain.index;
            // Effects are drawn only in AttackMode 0. In other modes nothing is claimed, and the
            // final loop hides all motes.
            if (Brain.AttackMode == 0)
            {
                // During windup the thread runs from the mouth to the target; afterwards it runs
                // from the ground site. The site marker turns with Sequence, and four posts stand
                // diagonally 1.55 units from A.
                if (action == 22)
                {
                    Vector3 site = Brain.A + Vector3.up * .1f;
                    Vector3 anchor = Brain.Target
                        ? Brain.Target.transform.position + Vector3.up * .72f : site;
                    Strand(staging ? mouth : site, anchor, staging ? .022f : .032f, true);
                    Mote(site, new Vector3(.22f, .1f, .22f), true,
                        Quaternion.Euler(0f, Brain.Sequence * 37, 0f));
                    for (int k = 0; k < 4; k++)
                    {
                        Vector3 p = Brain.A + Quaternion.Euler(0f, k * 90 + 45, 0f)
                            * Vector3.forward * 1.55f;
                        Mote(p + Vector3.up * .13f, new Vector3(.045f, .26f, .045f), true,
                            Quaternion.Euler(k * 11, k * 90, 0f));
                    }
                }
                if (action == 11)
                    for (int k = 0; k < 5; k++)
                    {
                        // Five strips orbit A. Each sits higher and further out than the last and
                        // turns at 1.4 rad/s.
                        float angle = k * 1.2566f + local * 1.4f;
                        Vector3 center = Brain.A + new Vector3(Mathf.Cos(angle) * (.45f + k * .08f),
                            .28f + k * .11f, Mathf.Sin(angle) * (.45f + k * .08f));
                        Strip(center, center + side * (.42f + k * .05f), .025f);
                    }
                if (action == 23)
                    for (int k = 0; k < 7; k++)
                    {
                        // Seven shards circle the creature on two radii (.42 and .60) and three
                        // heights, turning at 2.2 rad/s.
                        float phase = k * .8976f + local * 2.2f;
                        Vector3 p = Brain.Origin + (side * Mathf.Cos(phase)
                            + forward * Mathf.Sin(phase)) * (.42f + k % 2 * .18f)
                            + Vector3.up * (.42f + k % 3 * .22f);
                        Mote(p, new Vector3(.035f, .12f, .08f), true,
                            Quaternion.Euler(k * 31, phase * Mathf.Rad2Deg, k * 17));
                    }
                if (!staging && action == 26)
                {
                    // The ring of ten pieces grows with a pulse that peaks 0.9 s into the active
                    // phase. At the peak they sit 2.55 units out and .21 units up.
                    float pulse = AttackPose.Pulse(local, .9f, Brain.ActiveDuration);
                    for (int k = 0; k < 10; k++)
                    {
                        Vector3 direction = Quaternion.Euler(0f, k * 36, 0f) * forward;
                        float radius = .35f + pulse * 2.2f;
                        Mote(Brain.Origin + direction * radius + Vector3.up * (.05f + pulse * .16f),
                            new Vector3(.055f, .08f, .18f), true, Quaternion.LookRotation(direction));
                    }
                }
                if (action == 33)
                    for (int i = 0; i < 3; i++)
                    {
                        float wave = i * .16f;
                        // While staging, all three panels share the windup fraction. Once active,
                        // each starts .16 s after the previous one and needs .32 s to reach B, so
                        // panel 2 arrives at .64 s.
                        float t = staging ? Mathf.Clamp01(Brain.Age / Mathf.Max(.1f, Brain.Windup))
                            : Mathf.Clamp01((local - wave) / .32f);
                        Vector3 place = Vector3.Lerp(mouth, Brain.B + Vector3.up
                            * (.45f + i * .28f), t);
                        Mote(place, new Vector3(.48f, .3f, .035f), true,
                            Quaternion.LookRotation(-forward, Vector3.up));
                    }
                if (action == 34)
                    for (int i = 0; i < 8; i++)
                    {
                        // Sequence goes from 0 to 1 over ActiveDuration. The ring radius shrinks
                        // from 1.25 to .55 at the midpoint and then grows back, while the cards
                        // turn half a circle.
                        float sequence = staging ? 0f : Mathf.Clamp01(local / Brain.ActiveDuration);
                        float angle = i * .7854f + sequence * Mathf.PI;
                        Vector3 place = Brain.Origin + (side * Mathf.Cos(angle) + forward
                            * Mathf.Sin(angle)) * (.55f + Mathf.Abs(.5f - sequence) * 1.4f)
                            + Vector3.up * (.35f + i % 3 * .18f);
                        Mote(place, new Vector3(.16f, .025f, .24f), true,
                            Quaternion.Euler(18f, i * 45 + sequence * 180f, 8f));
                    }
                if (action == 40)
                {
                    // Two 4-unit strips cross at A, 0.75 units up, with a spinning knot where they
                    // meet.
                    Vector3 meet = Brain.A + Vector3.up * .75f;
                    Strip(meet - side * 2f, meet + side * 2f, .045f);
                    Strip(meet - forward * 2f, meet + forward * 2f, .045f);
                    Mote(meet, new Vector3(.13f, .13f, .13f), true,
                        Quaternion.Euler(0f, local * 180f, 0f));
                }
                if (!staging)
                    switch (action)
                {
                    // Straight threads are drawn only after the windup. Actions 0 and 6 run from
                    // the mouth to A, 3 runs between raised A and B, and 4 runs from the mouth to
                    // B. Widths differ per action.
                    case 0: case 6: case 3: case 4:
                        Vector3 from = action == 3 ? Brain.A + Vector3.up * .9f : mouth;
                        Vector3 to = action == 4 ? Brain.B + Vector3.up * .65f
                            : action == 3 ? Brain.B + Vector3.up * .9f : Brain.A + Vector3.up * .5f;
                        Strand(from, to, action == 4 ? .024f : action == 3 ? .016f : .055f);
                        break;
                }
                if (action == 32 || action == 36)
                    for (int i = 0, count = action == 36 ? 3 : 1; i < count; i++)
                    {
                        // Action 36 fires three projectiles 0.8 s apart, while 32 fires one. Each
                        // is shown only between its launch and the moment it has travelled the A–B
                        // distance: at 3.6 u/s over 7.2 units, action 32 is visible from 0 s to 2
                        // s.
                        float progress = local - i * .8f;
                        float dist = Mathf.Max(0f, progress) * (action == 32 ? 3.6f : 3.8f);
                        if ((staging && i == 0)
                            || (!staging && progress >= 0f && dist <= Vector3.Distance(Brain.A, Brain.B)))
                            Mote(mouth + forward * (staging ? .4f : dist),
                                action == 32 ? new Vector3(.65f, .3f, .4f)
                                    : new Vector3(.7f, .55f, .08f), true);
                    }
                else if (SpecialAttackRules.Bomb(action))
                    for (int i = 0; i < SpecialAttackRules.Count(action); i++)
                    {
                        // Nothing is shown for a bomb before its release time. Between release and
                        // fuse it flies with a cap and a trail, and for .42 s after the fuse it
                        // bursts.
                        float fuse = SpecialAttackRules.Fuse(action, i);
                        float live = SpecialAttackRules.Release(action, i);
                        if (staging)
                        {
                            if (i == 0) Mote(mouth + side * .32f + forward * .32f
                                + Vector3.up * .38f, new Vector3(.25f, .29f, .25f));
                        }
                        else if (local >= live)
                        {
                            if (local < fuse)
                            {
                                Vector3 pos = Brain.BombPosition(i, local);
                                Mote(pos, new Vector3(.24f, .27f, .24f));
                                Mote(pos + Vector3.up * .18f, new Vector3(.055f, .08f, .055f));
                                for (int n = 1; n <= 3; n++)
                                {
                                    // The trail samples the path .055 s, .11 s and .165 s back,
                                    // never earlier than release. Their sizes shrink to 84%, 68%
                                    // and 52%.
                                    float previous = Mathf.Max(live, local - n * .055f);
                                    Vector3 p = Brain.BombPosition(i, previous);
                                    Mote(p, new Vector3(.085f, .055f, .085f) * (1f - n * .16f));
                                }
                            }
                            else if (local < fuse + .42f)
                            {
                                float after = local - fuse;
                                // Bomb 0 lands at A and bomb 1 at B. Every later bomb uses C.
                                Vector3 landing = i == 0 ? Brain.A : i == 1 ? Brain.B : Brain.C;
                                for (int k = 0; k < 12; k++)
                                {
                                    // Twelve cubes spread outward at 3.4 u/s and rise then fall
                                    // with the quadratic term.
                                    float a = k * 2.39996f;
                                    Mote(landing + new Vector3(Mathf.Cos(a) * after * 3.4f,
                                        .3f + Mathf.Sin(k) * after - after * after,
                                        Mathf.Sin(a) * after * 3.4f), Vector3.one * .08f, true);
                                }
                            }
                        }
                    }
                else
                {
                    if (!staging && (action == 14 || action == 17 || action == 37))
                    {
                        if (action == 14 && local < 1.35f)
                            for (int i = 0; i < 8; i++)
                            {
                                // Eight pieces loop every ~1.54 s from 3.8 units ahead to 0.7
                                // units ahead, drawing in towards the creature. They stop after
                                // 1.35 s.
                                float t = Mathf.Repeat(local * .65f + i / 8f, 1f);
                                float dist = 3.8f - t * 3.1f;
                                float across = Mathf.Sin(i * 1.7f) * dist * .42f;
                                Mote(Brain.Origin + side * across + forward * dist
                                    + Vector3.up * (.45f + Mathf.Cos(i) * .2f),
                                    new Vector3(.13f, .11f, .16f), true);
                            }
                        if (action == 17)
                            for (int i = 0; i < 12; i++)
                            {
                                float a = i * Mathf.PI / 6f + local * 3f;
                                // The vortex radius tightens from 2.8 to 1.2 over the first 1.6 s.
                                // From 1.65 s it widens by 4 units per second.
                                float radius = local < 1.65f
                                    ? 2.8f - 1.6f * SpecialAttackRules.Smooth(local / 1.6f)
                                    : 1.2f + (local - 1.65f) * 4f;
                                Mote(Brain.Origin + (side * Mathf.Sin(a) + forward
                                    * Mathf.Cos(a)) * radius + Vector3.up * (.6f
                                    + Mathf.Sin(a * 2f) * .3f), new Vector3(.16f, .06f, .2f), true);
                            }
                        if (action == 37 && local < 2.95f)
                            for (int i = 0; i < 12; i++)
                            {
                                // Twelve pieces stream out to 4.5 units along a direction that
                                // SpinDegrees turns over time. They stop after 2.95 s.
                                float t = Mathf.Repeat(local * 1.4f + i / 12f, 1f);
                                float dist = .5f + t * 4f;
                                Vector3 direction = Quaternion.Euler(0f,
                                    SpecialAttackRules.SpinDegrees(local), 0f) * forward;
                                Mote(Brain.Origin + direction * dist
                                    + Vector3.Cross(Vector3.up, direction) * Mathf.Sin(i) * .2f
                                    + Vector3.up * (.65f + Mathf.Cos(i) * .18f),
                                    new Vector3(.06f, .06f, .15f), true);
                            }
                    }
                    if (!staging && (action == 9 || action == 19 || action == 29))
                    {
                        // Three rising motes loop above each of A, B and C. Action 29 stretches
                        // them to .45 tall.
                        Vector3[] points = { Brain.A, Brain.B, Brain.C };
                        foreach (Vector3 p in points)
                            for (int i = 0; i < 3; i++)
                                Mote(p + new Vector3(Mathf.Sin(i * 2.4f) * .35f,
                                    .1f + Mathf.Repeat(local * 1.4f + i * .1f, .4f),
                                    Mathf.Cos(i * 2.4f) * .35f),
                                    new Vector3(.05f, action == 29 ? .45f : .12f, .05f));
                    }
                    if (!staging && (action == 1 || action == 5 || action == 16 || action == 27))
                    {
                        for (int i = 0; i < 12; i++)
                        {
                            // Twelve particles each cycle every .7 s, travelling 5 units per
                            // second of cycle and spreading as they go. Action 16 spreads and
                            // sizes them smaller. At p=.35 a particle is 1.75 units out and about
                            // .07 in size.
                            float p = Mathf.Repeat(local + i * .071f, .7f), r = p
                                * (action == 16 ? .6f : 1.3f);
                            Vector3 position = mouth + forward * (p * 5f)
                                + side * (Mathf.Sin(i * 2.4f) * r)
                                + Vector3.up * (Mathf.Cos(i * 1.7f) * r * .55f);
                            Mote(position, Vector3.one * ((action == 16 ? .04f : .09f)
                                * (1f - p * .65f)));
                        }
                    }
                }
            }
            // Hides the pool slots not claimed this frame, so effects that stop drawing disappear.
            for (int i = used; i < motes.Count; i++) motes[i].gameObject.SetActive(false);
        }
        /// <summary>
        /// Spawns unpooled debris cubes that destroy themselves. The style comes from index % 6 and
        /// sets the count (18 for style 2, 9 for style 4, 12 otherwise), the shape, the launch
        /// velocity and the lifetime.
        /// </summary>
        internal static void Burst(Vector3 p, CreatureDef d)
        {
            Color color; ColorUtility.TryParseHtmlString("#" + d.color, out color);
            int style = d.index % 6;
            int count = style == 2 ? 18 : style == 4 ? 9 : 12;
            for (int i = 0; i < count; i++)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "After Hours debris"; go.transform.position = p;
                float size = .055f + i % 4 * .018f;
                go.transform.localScale = style == 4 ? new Vector3(size * 1.8f, size * .45f, size * 1.8f)
                    : new Vector3(size, size * 1.15f, size * 1.8f);
                Destroy(go.GetComponent<Collider>());
                go.GetComponent<Renderer>().sharedMaterial = Assets.Material(color, false, .12f, .72f, d.index * 23 + i);
                // Each piece gets a horizontal direction at a fixed angular step, so the pieces
                // fan out evenly rather than at random. Style 0 and 5 use a random sphere
                // direction instead.
                Vector3 side = new Vector3(Mathf.Cos(i * 2.39996f), 0f, Mathf.Sin(i * 2.39996f));
                Debris debris = go.AddComponent<Debris>(); debris.style = style;
                debris.velocity = style == 1 ? side * (.7f + i % 3 * .3f) + Vector3.up * 2.2f
                    : style == 2 ? side * 2.4f + Vector3.up * .6f
                    : style == 3 ? side * .9f + Vector3.up * 1.2f
                    : style == 4 ? side * .35f + Vector3.up * .25f : UnityEngine.Random.onUnitSphere * 1.8f + Vector3.up;
                // Lifetime is 2.1 s for style 4, 1.8 s for style 3 and 1.3 s otherwise.
                Destroy(go, style == 4 ? 2.1f : 1.3f + (style == 3 ? .5f : 0f));
            }
        }
    }
    /// <summary>
    /// Self-driven motion for Burst pieces. Burst sets velocity and style immediately after adding
    /// the component.
    /// </summary>
    public sealed class Debris : MonoBehaviour
    {
        public Vector3 velocity; public int style;
        void Update()
        {
            float dt = Time.deltaTime;
            // Style 3 swirls by turning its velocity 180 degrees per second around the vertical
            // axis.
            if (style == 3) velocity = Quaternion.Euler(0f, 180f * dt, 0f) * velocity;
            velocity += Vector3.down * (style == 1 ? 4.5f : style == 4 ? 1.4f : 3f) * dt;
            // Gravity and drag are scaled by time. Raising the drag factor to the power dt keeps
            // the decay per second the same at any frame rate: style 4 keeps 35% of its speed per
            // second, the others 78%.
            velocity *= Mathf.Pow(style == 4 ? .35f : .78f, dt);
            transform.position += velocity * dt;
            transform.Rotate(new Vector3(120 + style * 23, 220 - style * 17, 150 + style * 11) * dt);
            // Shrinks at a steady rate per second: style 4 ends up at 55% of its size after one
            // second, the others at 30%.
            transform.localScale *= Mathf.Pow(style == 4 ? .55f : .3f, dt);
        }
    }
}
