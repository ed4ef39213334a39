namespace FusionPing;

/// <summary>
/// Where the HUD is attached. The values are the ones stored in the HudAnchor preference.
/// </summary>
public enum HudAnchorMode
{
    LeftWrist = 0,
    RightWrist = 1,
    HeadHud = 2
}
