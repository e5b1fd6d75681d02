/*
 * Two parallel 24-entry tables indexed by the same weapon position, one holding a bank name and
 * one an integer parent value; three positions share wep13.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace RE4Company;

public static class WeaponRigRules
{
    public static readonly string[] Banks =
    {
        "wep02", "wep07", "wep09", "wep11", "wep01", "wep03", "wep04", "wep17",
        "wep05", "wep06", "wep15", "wep33", "wep08", "wep10", "wep12", "wep14",
        "wep13", "wep13", "wep13", "wep51", "wep50", "wep28", "wep48", "wep49"
    };

    public static readonly int[] Parents =
    {
        10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10, 10,
        10, 10, 10, 9, 10, 10, 10, 9, 10, 16, 10, 10
    };
}
