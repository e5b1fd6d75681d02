/*
 * Returns true when a model needs a rig: any weapon or character, the exact names krauser_bow and
 * merchant, and names starting ashley_, verified_, native_ or merchant_.
 */
using System;

namespace RE4Company;

internal static class ModelRigRules
{
	internal static bool RequiresRig(string name, bool weapon, bool character)
	{
		if (!weapon && !character && !name.StartsWith("ashley_", StringComparison.Ordinal) && !name.StartsWith("verified_", StringComparison.Ordinal) && !name.StartsWith("native_", StringComparison.Ordinal) && !(name == "krauser_bow") && !(name == "merchant"))
		{
			return name.StartsWith("merchant_", StringComparison.Ordinal);
		}
		return true;
	}
}
