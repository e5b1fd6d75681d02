namespace RE4Company;

using System;

// Body armour takes 30% off a positive enemy hit, rounded, but never below 1 damage. Without armour the hit is unchanged.
public static class ArmorRules
{
	public static int Damage(int amount, bool equipped) =>
		amount <= 0 || !equipped ? amount : Math.Max(1, (int)Math.Floor(amount * .7 + .5));
}
