using System.Numerics;

namespace RE4Company;

// Pure shoulder-view helpers. Anchor changes rebase history.
public static class CameraMath
{
    /// <summary>
    /// Moves history by the anchor's displacement, so its offset from the anchor is kept.
    /// </summary>
    public static Vector3 Rebase(Vector3 history,Vector3 previousAnchor,Vector3 anchor) =>
        history+anchor-previousAnchor;
}
