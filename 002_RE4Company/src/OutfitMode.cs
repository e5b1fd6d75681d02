/*
 * Tracks which clients have outfit mode on, by client id. A player counts as enabled only when
 * present, wearing a suit with no playable character attached, and listed in the set.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
namespace RE4Company;
public static class OutfitMode {
 static readonly HashSet<ulong>enabled=new();
 public static bool CanToggle(bool inShip,bool inFacility)=>inShip&&!inFacility;
 public static bool CanUseSuit(int suitId)=>PlayableCharacters.Suit(suitId)==null;
 public static bool Enabled(PlayerControllerB player)=>player && CanUseSuit(player.currentSuitID) && Enabled(player.actualClientId);
 public static bool Enabled(ulong client)=>enabled.Contains(client);
 public static void Set(ulong client,bool value){if(value)enabled.Add(client);else enabled.Remove(client);}
 public static void Clear()=>enabled.Clear();
 /// <summary>
 /// Returns an empty string when the round, the unlockables list or the suit index is unavailable.
 /// </summary>
 public static string SuitName(PlayerControllerB player)=>StartOfRound.Instance?.unlockablesList?.unlockables is {} u&&player.currentSuitID>=0&&player.currentSuitID<u.Count?u[player.currentSuitID].unlockableName:"";
 /// <summary>
 /// Matches only type-0 unlockables by exact name, and an empty name gives -1.
 /// </summary>
 public static int SavedSuit(string name)=>string.IsNullOrEmpty(name)?-1:StartOfRound.Instance?.unlockablesList?.unlockables.FindIndex(i=>i.unlockableType==0&&i.unlockableName==name)??-1;
}
