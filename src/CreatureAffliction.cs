/*
 * Applies a timed effect to the local player. Apply sets the type, its duration and a six-second
 * immunity. Update then, each frame, either caps the player's speed (type 3) or pushes vignette
 * and desaturation overrides that fade over the last .65 seconds.
 */
namespace AfterHours;

public sealed class CreatureAffliction : UnityEngine.MonoBehaviour
{
    private float until, immuneUntil; private int kind;

    internal void Apply(int type)
    {
        // Calls during immunity are ignored, so repeated hits cannot extend or switch the effect.
        if (UnityEngine.Time.time < immuneUntil) return;
        kind = type;
        until = UnityEngine.Time.time + (type == 3 ? 1.4f : type == 1 ? 2.4f : 3.0f);
        immuneUntil = UnityEngine.Time.time + 6f;
    }

    private void Update()
    {
        var player = PlayerAvatar.instance;
        if (!player || !player.isLocal || player.isDisabled ||
            (player.RoomVolumeCheck && player.RoomVolumeCheck.inTruck)) { until = 0f; return; }
        if (UnityEngine.Time.time >= until) return;

        if (kind == 3)
        {
            if (PlayerController.instance) PlayerController.instance.OverrideSpeed(.65f, .1f);
            return;
        }

        if (!PostProcessing.Instance) return;
        // Example: with .3 seconds left the scale is .3/.65 ≈ .46, giving a vignette of about .33.
        var remaining = UnityEngine.Mathf.Clamp01((until - UnityEngine.Time.time) / .65f);
        PostProcessing.Instance.VignetteOverride(kind == 1 ? new UnityEngine.Color(.018f, .025f, .020f) : UnityEngine.Color.black,
            .72f * remaining, .90f, 5f, 3f, .10f, gameObject);
        PostProcessing.Instance.SaturationOverride(-55f * remaining, 5f, 3f, .10f, gameObject);
    }
}
