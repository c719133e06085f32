/*
 * Turns an index and an attack mode into close-attack parameters, each a mode base plus small
 * modulo offsets of the index. CloseMode picks mode 1 to 3 from the index, so mode 4 only arises
 * when a caller passes it. HitWindow decides whether a stage of the attack is live at the current
 * elapsed time.
 */
namespace AfterHours;

internal static class CloseCombatRules
{
    internal static float Tell(int i, int mode) => (mode switch { 4 => 1.02f, 3 => .96f, 2 => .78f, _ => .86f })
        + (i % 5) * .045f + i * .0007f;
    internal static float Duration(int i, int mode) => mode switch
    {
        4 => .86f + (i % 4) * .055f,
        3 => 1.22f + (i % 4) * .055f,
        2 => .52f + (i % 4) * .055f,
        _ => .78f + (i % 4) * .055f
    };
    internal static float Speed(int i, int mode) => System.Math.Min(8.4f,
        (mode == 4 ? 5f : mode == 3 ? 6.1f : 6.7f) + (i % 6) * .24f);
    internal static float Radius(int i, int mode) => (mode == 4 ? 1.42f : mode == 3 ? 1.72f : 1.78f) + (i % 5) * .055f;
    internal static float DamageScale(int i, int mode) => mode switch
    {
        4 => .78f + (i % 3) * .04f,
        3 => .58f + (i % 4) * .035f,
        _ => .94f + (i % 5) * .025f
    };
    internal static float Force(int i, int mode) => 1.4f + (i % 6) * .24f + (mode == 4 ? .6f : 0f);
    internal static int Consequence(int i) => i % 7;
    internal static bool HitWindow(int i, int mode, int stage, float now, float previous)
    {
        // Mode 3 has two stages, with windows starting at .16 and .72. The other modes have one
        // stage, and mode 1 shifts its start by the index.
        var start = mode == 3 ? (stage == 0 ? .16f : .72f) : mode == 4 ? .26f : mode == 2 ? .07f : .1f + (i % 3) * .018f;
        var end = start + (mode == 4 ? .36f : mode == 2 ? .30f : .28f);
        // Testing now against start and previous against end catches any overlap between the
        // frame's interval and the window, so a long frame cannot step over it. Example: mode 2 is
        // live from .07 to .37, only at stage 0.
        return stage < (mode == 3 ? 2 : 1) && now >= start && previous <= end;
    }
    internal static string Identity(int i) => CloseMode(i) + ":" + Tell(i, CloseMode(i)).ToString("F3")
        + ":" + Speed(i, CloseMode(i)).ToString("F2")
        + ":" + Radius(i, CloseMode(i)).ToString("F3")
        + ":" + DamageScale(i, CloseMode(i)).ToString("F3")
        + ":" + Consequence(i);
    internal static int CloseMode(int i) => 1 + i % 3;
}
