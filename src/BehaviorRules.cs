/*
 * Maps an integer index to a hunting style and derives that index's movement parameters from it: a
 * preferred standoff distance, a sinusoidal sideways offset, a clamped speed multiplier, and
 * whether it freezes while watched. Every method calls Style first, so the grouping lives in one
 * switch. Modulo terms on the index make members of the same style differ slightly. Identity joins
 * the style, a baseline range and two of those modulo values into one string.
 */
namespace AfterHours;

internal static class BehaviorRules
{
    /// <summary>
    /// Any index not listed falls back to Pursuer, for example 15, 42 or any negative index.
    /// </summary>
    internal static HuntStyle Style(int i) => i switch
    {
        1 or 2 or 12 or 21 or 32 or 36 => HuntStyle.Artillery,
        3 or 9 or 11 or 16 => HuntStyle.Flanker,
        4 or 33 => HuntStyle.Sentry,
        0 or 10 or 14 or 34 => HuntStyle.Skirmisher,
        8 or 19 or 20 or 28 or 41 => HuntStyle.Ambusher,
        7 or 18 or 24 or 30 => HuntStyle.Charger,
        5 or 26 or 37 => HuntStyle.Shepherd,
        22 or 23 => HuntStyle.Lurker,
        29 => HuntStyle.Trapper,
        6 or 13 or 25 or 31 or 35 => HuntStyle.Predator,
        17 or 27 => HuntStyle.Juggernaut,
        38 or 39 or 40 => HuntStyle.Mimic,
        _ => HuntStyle.Pursuer
    };
    /// <summary>
    /// Only Skirmisher and Charger read cooldown: above .35 they hold a far range, otherwise
    /// Skirmisher closes to 1.15 and Charger to 0. Example: index 21 is Artillery, and 21 % 4 = 1
    /// gives a variation of .28, so the range is 4.08. A negative index gives a negative variation,
    /// because C# remainder keeps the sign.
    /// </summary>
    internal static float PreferredRange(int i, float cooldown, bool hunting)
    {
        var type = Style(i); var variation = (i % 4) * 0.28f;
        return type switch
        {
            HuntStyle.Artillery => 3.8f + variation,
            HuntStyle.Flanker => 1.5f + variation * .45f,
            HuntStyle.Sentry => 2.8f + variation,
            HuntStyle.Skirmisher => cooldown > .35f ? 3.2f + variation : 1.15f,
            HuntStyle.Ambusher => hunting ? 1.1f : 2.6f + variation,
            HuntStyle.Charger => cooldown > .35f ? 4.4f + variation : 0f,
            HuntStyle.Shepherd => 2.2f + variation,
            HuntStyle.Lurker => hunting ? 1f : 3f + variation,
            HuntStyle.Trapper => 4.2f,
            HuntStyle.Predator => 0f,
            HuntStyle.Juggernaut => .7f,
            HuntStyle.Mimic => hunting ? .8f : 2.1f + variation,
            _ => .35f + (i % 3) * .22f
        };
    }
    internal static float Lateral(int i, float time, bool hunting)
    {
        // Frequency grows with i % 7 and the phase with i times 1.618, so indices sway out of
        // step. The wave stays in [-1, 1], and Artillery, Charger, Lurker, Juggernaut and Pursuer
        // get no sideways motion.
        var type = Style(i); var wave = (float)System.Math.Sin(time * (.43f + (i % 7) * .073f) + i * 1.618f);
        return type switch
        {
            HuntStyle.Flanker => wave * (2.2f + (i % 3) * .45f),
            HuntStyle.Ambusher => hunting ? wave * .45f : wave * 2.4f,
            HuntStyle.Shepherd => wave * (1.5f + (i % 2) * .55f),
            HuntStyle.Skirmisher => wave * (.65f + (i % 3) * .3f),
            HuntStyle.Mimic => hunting ? wave * .7f : wave * .25f,
            HuntStyle.Sentry => wave * .35f,
            HuntStyle.Trapper => wave * 1.1f,
            HuntStyle.Predator => wave * .28f,
            _ => 0f
        };
    }
    internal static float SpeedFactor(int i, float cooldown, bool hunting, float gaze, float targetSpeed)
    {
        var type = Style(i);
        // The .72 gaze threshold matches HoldsWhenWatched, so an unhunting Ambusher or Lurker that
        // is being watched nearly stops here as well.
        var factor = type switch
        {
            HuntStyle.Artillery => cooldown > .35f ? .82f : 1.08f,
            HuntStyle.Flanker => 1.04f,
            HuntStyle.Sentry => cooldown > .35f ? .62f : 1.12f,
            HuntStyle.Skirmisher => cooldown > .35f ? .88f : 1.14f,
            HuntStyle.Ambusher => !hunting && gaze > .72f ? .18f : 1.18f,
            HuntStyle.Charger => cooldown > .35f ? .72f : 1.32f,
            HuntStyle.Shepherd => .92f,
            HuntStyle.Lurker => !hunting && gaze > .72f ? .12f : 1.22f,
            HuntStyle.Trapper => .78f,
            HuntStyle.Predator => targetSpeed > 1.3f ? 1.25f : 1.04f,
            HuntStyle.Juggernaut => .86f,
            HuntStyle.Mimic => hunting ? 1.18f : .78f,
            _ => 1f
        };
        // The per-index bonus adds up to 7.2 percent before clamping. Example: Charger 24 off
        // cooldown gives 1.32 × 1.072 ≈ 1.415, which is clamped to 1.35.
        return System.Math.Max(.12f, System.Math.Min(1.35f, factor * (1f + (i % 5) * .018f)));
    }
    internal static bool HoldsWhenWatched(int i, bool hunting, float gaze) =>
        !hunting && gaze > .72f && (Style(i) == HuntStyle.Ambusher || Style(i) == HuntStyle.Lurker);
    /// <summary>
    /// Uses cooldown 1 and not hunting, so Skirmisher and Charger always report their far range.
    /// </summary>
    internal static string Identity(int i) =>
        Style(i) + ":" + PreferredRange(i, 1f, false).ToString("F2") + ":" + (i % 7) + ":" + (i % 5);
}
