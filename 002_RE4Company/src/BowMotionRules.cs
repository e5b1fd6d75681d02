/*
 * Converts bow timing into animation frames: release scales elapsed age over the interval, and
 * reload starts partway into its clip.
 */
using System;

namespace RE4Company;

public static class BowMotionRules
{
    public const int ReloadStart=8;

    /// <summary>
    /// For example, age 0.3 over interval 0.6 with end 30 gives frame 15.
    /// </summary>
    public static float ReleaseFrame(float age,float interval,int end)
        =>Math.Clamp(age/Math.Max(0.01f,interval),0f,1f)*end;

    public static float ReloadFrame(float progress,int end)
    {
        // Begin at the first real reload frame.
        return Math.Min(end,ReloadStart)+(end-Math.Min(end,ReloadStart))*Math.Clamp(progress,0f,1f);
    }

    public static bool CanCorrectAim(bool drawing,bool reloading,bool firing,float releaseProgress)
        =>!drawing&&!reloading&&(!firing||releaseProgress<0.18f);
}
