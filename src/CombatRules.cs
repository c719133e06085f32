/*
 * Pure geometry tests on the x–z plane used for hit checks. They cover distance to a segment, a
 * cone, a sweeping ring, a donut band, a peripheral dot range and a bit-mask lookup.
 */
namespace AfterHours;

public static class CombatRules
{
    public static float SegmentDistance(float x, float z, float ax, float az, float bx, float bz)
    {
        var dx = bx - ax; var dz = bz - az; var lengthSq = dx * dx + dz * dz;
        // The projection is clamped to [0, 1] so the nearest point stays on the segment. A
        // near-zero-length segment measures from point a.
        var amount = lengthSq < .0001f ? 0f : System.Math.Max(0f,
            System.Math.Min(1f, ((x - ax) * dx + (z - az) * dz) / lengthSq));
        dx = x - (ax + amount * dx); dz = z - (az + amount * dz);
        return (float)System.Math.Sqrt(dx * dx + dz * dz);
    }

    public static bool Cone(float dx, float dz, float fx, float fz, float radius, float cosine)
    {
        var length = (float)System.Math.Sqrt(dx * dx + dz * dz);
        // Points within .05 of the origin count as inside in any direction, which avoids dividing
        // by a near-zero length. The dot test assumes the facing vector is unit length.
        return length <= radius && (length < .05f ||
            (dx * fx + dz * fz) / length >= cosine);
    }

    /// <summary>
    /// Covers the band swept since the last check, widened by width and floored at 0. Example:
    /// radii 2 and 3 with width .5 give 1.5 to 3.5.
    /// </summary>
    public static bool Ring(float distance, float radius, float previousRadius, float width) =>
        distance >= System.Math.Max(0f, System.Math.Min(previousRadius, radius) - width) &&
        distance <= System.Math.Max(previousRadius, radius) + width;

    public static bool Donut(float distance, float inner, float outer) =>
        distance > inner && distance <= outer;

    // Peripheral, never behind: readable without punishing a player's spatial sense.
    public static bool Peripheral(float dot) => dot > .05f && dot < .70f;
    /// <summary>
    /// Index 63 is rejected, so only bits 0 to 62 can be enabled.
    /// </summary>
    public static bool Enabled(long mask, int index) => index >= 0 && index < 63 && (mask & (1L << index)) != 0;
}
