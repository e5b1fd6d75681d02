/*
 * Packet is a flat serializable message whose Op string decides which optional fields matter.
 * SessionHandshake paces numbered handshake attempts and treats one as acknowledged only after
 * both state and world data have arrived for the latest sequence.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RE4Company
{
    [Serializable]
    public sealed class Packet
    {
        public string Op = "";
        public string Text = "";
        public int Index, Amount;
        public ulong Client;
        public Vector3 Point;
        public Loadout State;
        public WorldFrame World;
        public GameplayHostSettings Settings;
        public SharedStorageData Storage;
        /// <summary>
        /// -1 by default.
        /// </summary>
        public int Loaded = -1;
        public List<MineVisualFrame> Mines;
    }

    public sealed class SessionHandshake
    {
        public int Sequence { get; private set; }
        public bool Acknowledged { get; private set; }
        double next;
        bool started, stateReceived, worldReceived;
        string manifest = "";
        public bool TryBegin(double now, string current, out int sequence)
        {
            sequence = Sequence;
            if (!double.IsFinite(now)) return false;
            // The first call, or a changed manifest, clears acknowledgement and the retry timer so
            // a new attempt can start at once.
            if (!started || current != manifest)
            {
                Acknowledged = false; next = 0; manifest = current;
            }
            if (Acknowledged || now < next) return false;
            // Until acknowledged, attempts repeat at most every 5 seconds.
            started = true; stateReceived = worldReceived = false; next = now + 5;
            // Wraps from int.MaxValue to 1, so 0 is only ever the value after Reset.
            Sequence = Sequence == int.MaxValue ? 1 : Sequence + 1;
            sequence = Sequence;
            return true;
        }
        public void StateReceived() { stateReceived = true; }
        public void WorldReceived() { worldReceived = true; }
        public void Acknowledge(int sequence)
        {
            // Both flags are cleared by each new attempt, and a reply to a stale sequence is
            // ignored.
            if (started && sequence == Sequence && stateReceived && worldReceived) Acknowledged = true;
        }
        public void Reset()
        {
            Sequence = 0; Acknowledged = started = stateReceived = worldReceived = false; manifest = ""; next = 0;
        }
    }
}
