/*
 * Two serializable data holders. AshleyFrame carries the companion's full runtime state: health,
 * leader and HUD owner, held item, release data, movement and pose, and pairing with an enemy.
 * SavedAshley keeps only rescue, costume and health, tagged with a health version.
 */
using System;
using UnityEngine;

namespace RE4Company
{
    [Serializable]
    public sealed class AshleyFrame
    {
        /// <summary>
        /// Starts at 3 on every new frame, so a frame built from this class reports version 3
        /// unless a caller overwrites it.
        /// </summary>
        public int Version = 3;
        public int Costume;
        public int Health = AshleyHealth.Maximum;
        public int NativeHealth = AshleyHealth.Initial;
        public bool Rescued;
        public ulong Leader = AshleyRules.NoLeader;
        /// <summary>
        /// HudOwner, Item, ReleasedItem and PairEnemy start at ulong.MaxValue rather than 0.
        /// </summary>
        public ulong HudOwner = ulong.MaxValue;
        public ulong Item = ulong.MaxValue;
        public int Revision;
        public int ReleaseRevision;
        public ulong ReleasedItem = ulong.MaxValue;
        public Vector3 ReleasePoint;
        public bool ReleaseInShip;
        public AshleyMode Mode;
        /// <summary>
        /// Starts as the "cower" motion until something assigns another.
        /// </summary>
        public string Motion = "cower";
        public bool Traversing;
        public bool Inside;
        public bool InShip;
        public bool Captured;
        public bool FollowRequested;
        public bool Crouching;
        public bool Quiet;
        public Vector3 Position;
        public Vector3 Look;
        public Vector3 ShipLocalPosition;
        public bool ShipPositionValid;
        public float Yaw;
        public float Speed;
        public float GroundVisualOffset;
        public float MotionAge;
        public bool RootMotion;
        public bool MotionInShip;
        public ulong PairEnemy = ulong.MaxValue;
        public AshleyPairStage PairStage;
        public double PairStarted;
        public Vector3 PairAdjustment;
        public float PairYaw;
        public Vector3 MotionAnchor;
        public float MotionHeading;
        public double MotionStarted;
    }

    [Serializable]
    public sealed class SavedAshley
    {
        public int HealthVersion;
        public bool Rescued;
        public int Costume;
        public int Health = AshleyHealth.Maximum;
        /// <summary>
        /// Defaults to -1 here, while AshleyFrame starts NativeHealth at AshleyHealth.Initial.
        /// </summary>
        public int NativeHealth = -1;
    }
}
