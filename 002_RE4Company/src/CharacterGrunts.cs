/*
 * Picks and plays alternating action grunts and maps hurt and death voice clips for each sound
 * bank. Action advances a per-client counter and broadcasts an "actionvoice" packet carrying
 * variant 0 or 1. Play, on receipt, looks up the player and plays that variant at their position.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace RE4Company;

/// <summary>Alternating action grunts for playable characters, shared with all
/// clients.</summary>
public static class CharacterGrunts
{
    public const float SourceGain = 0.12f;
    /// <summary>
    /// The row is chosen by the character's Persona and the column by variant 0 or 1.
    /// </summary>
    private static readonly int[][] waves = { new[] { 39, 37 }, new[] { 50, 52 },
        new[] { 52, 54 }, new[] { 50, 52 }, new[] { 54, 56 } };
    /// <summary>
    /// Counts actions per client id, starting at 0 for clients not yet seen.
    /// </summary>
    private static readonly Dictionary<ulong, int> turns = new();

    public static void Clear()
    {
        turns.Clear();
    }

    /// <summary>Advances the client's turn and broadcasts which of two grunts plays.</summary>
    public static void Action(ulong client, PlayerControllerB actor, bool kick)
    {
        if (PlayableCharacters.For(actor) == null)
        {
            return;
        }
        turns.TryGetValue(client, out var turn);
        turns[client] = turn + 1;
        // A kick shifts the alternation by one: turn 0 plain gives 0, turn 1 plain gives 1, and
        // turn 2 kick gives (2 + 1) % 2 = 1.
        Session.Instance.Broadcast(new Packet { Op = "actionvoice", Client = client,
            Index = (turn + (kick ? 1 : 0)) % 2 });
    }

    public static void Play(ulong client, int variant)
    {
        var actor = Session.FindPlayer(client);
        var character = PlayableCharacters.For(actor);
        // Ignores unknown players, players with no character and any variant other than 0 or 1.
        if (actor == null || character == null || variant < 0 || variant > 1)
        {
            return;
        }
        // Local normal playback receives its own per-source gain.
        Assets.Play(character.Bank, waves[character.Persona][variant],
            actor.transform.position, SourceGain * PresentationFeedback.AudioGain,
            actor == Controller.Player);
    }
}

/// <summary>Native-compatible hurt-voice mapping for slot-owned character sets.</summary>
internal static class CharacterHurtVoice
{
    /// <summary>
    /// Unknown banks, or variants outside 0..2, give -1. "pl00" counts down, so variant 2 gives 37,
    /// while "pl06" counts up and gives 54.
    /// </summary>
    public static int Wave(string bank, int variant) => variant is < 0 or > 2 ? -1 : bank switch
    {
        "pl00" => 39 - variant,
        "pl0b" or "pl0d" => 50 + variant,
        "pl06" => 52 + variant,
        "pl0a" => 54 + variant,
        _ => -1,
    };

    public static int DeathWave(string bank) => bank switch
    {
        "pl00" => 33,
        "pl0b" or "pl0d" => 56,
        "pl06" => 58,
        "pl0a" => 60,
        _ => -1,
    };

    /// <summary>
    /// A -1 from an unknown bank never matches, because negative waves are rejected first.
    /// </summary>
    public static bool Contains(string bank, int wave) => wave >= 0
        && (wave == Wave(bank, 0) || wave == Wave(bank, 1) || wave == Wave(bank, 2));
}
