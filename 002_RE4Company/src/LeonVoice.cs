/*
 * Routes character voice lines through the host: the owning client asks, the host checks and
 * rate-limits the request and broadcasts a wave index, and each peer checks the wave again before
 * playing it at the speaker. Kind 0 is a hurt line, kind 1 a death line and kind 3 a callout for
 * persona 0. The cooldown table and the callout counter are shared static state, which ForgetPeer
 * and Clear reset.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace RE4Company
{
    public static class LeonVoice
    {
        /// <summary>
        /// Earliest unscaled time at which each client may speak again.
        /// </summary>
        readonly static Dictionary<ulong, float> next = new();
        static int callout;

        public const float SourceGain = .40f;

        internal static void ForgetPeer(ulong client)
        {
            next.Remove(client);
            MercDamageReactions.ForgetPeer(client);
        }

        public static void Clear()
        {
            next.Clear();
            callout = 0;
            MercDamageReactions.Clear();
        }

        /// <summary>
        /// Only the local player asks, and only when its bank has a line of that kind, so the host
        /// never receives a request it would refuse for that reason.
        /// </summary>
        public static void Request(int kind, PlayerControllerB actor)
        {
            var character = PlayableCharacters.For(actor);
            if (actor == Controller.Player && character != null &&
                (kind == 1 ? CharacterHurtVoice.DeathWave(character.Bank) >= 0 :
                 kind == 0 ? CharacterHurtVoice.Wave(character.Bank, 0) >= 0 :
                 character.Persona == 0))
                Session.Request("voice", kind);
        }

        public static void Host(ulong client, PlayerControllerB actor, int kind)
        {
            var character = PlayableCharacters.For(actor);
            // Death lines need a dead actor and other kinds a living one. Unknown kinds and
            // requests still on cooldown are dropped.
            if (character == null ||
                (kind != 0 && kind != 1 && kind != 3) ||
                kind == 3 && character.Persona != 0 ||
                kind == 0 && CharacterHurtVoice.Wave(character.Bank, 0) < 0 ||
                kind == 1 && (CharacterHurtVoice.DeathWave(character.Bank) < 0 ||
                !actor.isPlayerDead) || kind != 1 && actor.isPlayerDead ||
                next.TryGetValue(client, out float ready) && Time.unscaledTime < ready) return;
            next[client] = Time.unscaledTime + (kind == 3 ? 3f : 1f);
            // Callouts alternate between waves 20 and 30 through one counter shared by all
            // clients. Hurt lines pick variant 0, 1 or 2 at random, because the upper bound of
            // Random.Range for ints is exclusive.
            int wave = kind == 1 ? CharacterHurtVoice.DeathWave(character.Bank) :
                kind == 3 ? (callout++ % 2 == 0 ? 20 : 30) :
                CharacterHurtVoice.Wave(character.Bank, Random.Range(0, 3));
            Session.Instance.Broadcast(new Packet { Op = "voice", Client = client, Index = wave });
        }

        public static void Play(ulong client, int wave)
        {
            var actor = Session.FindPlayer(client);
            var character = PlayableCharacters.For(actor);
            if (actor == null || character == null) return;
            bool alternate = CharacterHurtVoice.Contains(character.Bank, wave);
            // A wave from outside the character's alternate set is played only if it is the death
            // wave, or 20 or 30 for persona 0.
            if (!alternate && wave != CharacterHurtVoice.DeathWave(character.Bank) &&
                (character.Persona != 0 || (wave != 20 && wave != 30))) return;
            if (wave < 0) return;
            // Alternate-set waves are also scaled by the presentation audio gain. The last
            // argument marks the local player's own voice.
            Assets.Play(character.Bank, wave, actor.transform.position, SourceGain *
                (alternate ? PresentationFeedback.AudioGain : 1f), actor == Controller.Player);
        }
    }
}
