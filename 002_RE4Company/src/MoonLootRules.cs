/*
 * Arithmetic for scaling loot counts against a reference moon. A range's average scrap amount
 * becomes a ratio clamped to 0..8, and that ratio sets a whole slot count, with a random roll
 * deciding the fractional extra, and a budget between 64 and 256.
 */
using System;

namespace RE4Company;

public static class MoonLootRules
{
	public static double Average(int minimum, int maximum, float multiplier = 1f)
	{
		if (minimum < 0 || maximum <= minimum || !float.IsFinite(multiplier) || multiplier < 0f)
		{
			return 0.0;
		}
		// Ranges wider than 4096 skip the loop and use a closed form: the range midpoint times the
		// multiplier, minus 0.5 for the average flooring loss.
		if (maximum - minimum > 4096)
		{
			return Math.Max(0.0, ((double)minimum + (double)maximum - 1.0) * 0.5 * multiplier - 0.5);
		}
		double sum = 0.0;
		// The maximum is exclusive; e.g. 2..4 at multiplier 1 averages floor(2) and floor(3) to
		// 2.5.
		for (int i = minimum; i < maximum; i++)
		{
			sum += Math.Floor((double)i * (double)multiplier);
		}
		return sum / (double)(maximum - minimum);
	}

	public static float Ratio(double current, double march)
	{
		if (!double.IsFinite(current) || !double.IsFinite(march) || march <= 0.0)
		{
			return 1f;
		}
		return (float)Math.Clamp(current / march, 0.0, 8.0);
	}

	public static int Slots(int baseline, float ratio, double roll)
	{
		if (baseline <= 0 || !float.IsFinite(ratio) || ratio <= 0f)
		{
			return 0;
		}
		double scaled = Math.Min(256.0, (double)baseline * (double)ratio);
		int whole = (int)scaled;
		// Example: baseline 3 at ratio 1.5 gives 4.5, so the result is 4, plus 1 when roll is
		// below 0.5.
		return whole + ((roll < scaled - (double)whole) ? 1 : 0);
	}

	public static int Budget(float ratio)
	{
		return (int)Math.Clamp(Math.Ceiling((double)(64f * Math.Max(1f, ratio))), 64.0, 256.0);
	}
}
