/*
 * Builds a light culling mask that, in factory mode, is all layers or none; otherwise it drops the
 * player layer.
 */
using UnityEngine;
namespace RE4Company;
public static class MercenaryLightMask
{
    public static int Resolve(int original,int current,int playerLayer,bool cullFactory)
        =>cullFactory?(current!=0?-1:0):original & ~(1<<playerLayer);
}
