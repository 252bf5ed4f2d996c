// Stand-in of the NGUI members that src/ calls (NGUI is not served).
using UnityEngine;

public static class UIDrawCall
{
    // A renderer's draw calls; nothing is drawn here, so there is nothing to release.
    public static void ReleaseInactive() { }
}

public static class RealTime
{
    public static float deltaTime { get { return Time.deltaTime; } }
}
