using System;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ResidentEvil.API;
using UnityEngine;

namespace RE4Company;

/// <summary>Closed, typed identity for the object under the first-person cursor.</summary>
internal enum InteractionTargetKind
{
    /// <summary>
    /// Zero value, so a default target means nothing under the cursor.
    /// </summary>
    None,
    Native,
    Pickup,
    Object,
    Merchant,
    Storage
}
