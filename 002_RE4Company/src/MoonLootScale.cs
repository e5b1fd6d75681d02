/*
 * Gives the current moon's loot scale against the moon whose planet name ends in March. It divides
 * the current level's average scrap, with the round's scrap multiplier, by March's average without
 * a multiplier, and returns 1 when either level is missing.
 */
using System;
using System.Linq;
using UnityEngine;

namespace RE4Company;

internal static class MoonLootScale
{
	public static float Current
	{
		get
		{
			StartOfRound instance = StartOfRound.Instance;
			SelectableLevel selectableLevel = instance?.currentLevel;
			if (!selectableLevel)
			{
				return 1f;
			}
			// Searches the round's level list first, then every loaded SelectableLevel asset, so
			// March is found even when it is not in that list.
			SelectableLevel marchLevel = instance.levels?.FirstOrDefault((SelectableLevel l) => (bool)l && l.PlanetName != null && l.PlanetName.Trim().EndsWith("March", StringComparison.OrdinalIgnoreCase)) ?? Resources.FindObjectsOfTypeAll<SelectableLevel>().FirstOrDefault((SelectableLevel l) => l.PlanetName != null && l.PlanetName.Trim().EndsWith("March", StringComparison.OrdinalIgnoreCase));
			if ((bool)marchLevel)
			{
				return MoonLootRules.Ratio(MoonLootRules.Average(selectableLevel.minScrap, selectableLevel.maxScrap, RoundManager.Instance?.scrapAmountMultiplier ?? 1f), MoonLootRules.Average(marchLevel.minScrap, marchLevel.maxScrap));
			}
			return 1f;
		}
	}
}
