/*
 * Sets scope zoom rules: which weapons can use a scope, each weapon's zoom range, one-step zoom
 * changes, and the field of view and sensitivity that a zoom produces.
 */
using System;

namespace RE4Company {
public static class ScopeRules {
    internal static Func<int,int> ResolveWeapon;
    /// <summary>
    /// Without a resolver, the weapon index is used as is.
    /// </summary>
    static int Reference(int weapon)=>ResolveWeapon==null?weapon:ResolveWeapon(weapon);
    public static bool Supported(int weapon)=>Reference(weapon)==2||Reference(weapon)==13||Reference(weapon)==15;
    public static float Minimum(int weapon)=>2;
    public static float Maximum(int weapon)=>Reference(weapon)==15?4:6;
    /// <summary>
    /// A non-finite zoom resets to the minimum.
    /// </summary>
    public static float Clamp(int weapon,float zoom)=>float.IsFinite(zoom)?Math.Clamp(zoom,Minimum(weapon),Maximum(weapon)):Minimum(weapon);
    /// <summary>
    /// Moves one unit in the sign of direction, then clamps: 5.5 stepped up with a maximum of 6
    /// gives 6.
    /// </summary>
    public static float Step(int weapon,float zoom,int direction)=>Clamp(weapon,zoom+Math.Sign(direction));
    /// <summary>
    /// Divides the base tangent by the zoom, floored at 1 (non-finite counts as 2), and doubles the
    /// resulting angle in degrees.
    /// </summary>
    public static float FieldOfView(float zoom)=>2*(float)(Math.Atan(Math.Tan(0.4363323129985824)/Math.Max(1,float.IsFinite(zoom)?zoom:2))*180/Math.PI);
    public static bool Eligible(int weapon,bool ready,bool armed,bool aiming,bool overlay,bool reloading,bool acting)=>Supported(weapon)&&ready&&armed&&aiming&&!overlay&&!reloading&&!acting;
    public static float Sensitivity(float zoom)=>1/Math.Max(1,float.IsFinite(zoom)?zoom:2);
    /// <summary>
    /// Produces a 16:9 mask for the screen height, with at least 1 in each dimension.
    /// </summary>
    public static (float w,float h) MaskSize(float screenHeight)=>(Math.Max(1,screenHeight)*16/9, Math.Max(1,screenHeight));
}
}
