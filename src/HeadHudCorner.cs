namespace FusionPing;

/// <summary>
/// The corner of the view the head HUD sits in, as stored in the HeadCorner preference.
/// </summary>
public enum HeadHudCorner
{
    TopLeft = 0,
    TopRight = 1,
    BottomLeft = 2,
    BottomRight = 3
}
