/*
 * Interface for treating a held item as a flashlight: implementers report support, charge, and
 * whether it can activate or charge, switch it, return its beam lights and recharge it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RE4Company;

public interface IMercenaryFlashlightAdapter
{
    bool Supports(GrabbableObject item);
    float? Charge(GrabbableObject item);
    bool CanActivate(GrabbableObject item);
    bool CanCharge(GrabbableObject item);
    void SetActive(GrabbableObject item, bool active);
    Light[] Beams(GrabbableObject item);
    void Recharge(GrabbableObject item);
}
