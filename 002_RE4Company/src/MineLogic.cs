/*
 * Holds the rules for a mine dart's flight and a view that mirrors darts from received frames.
 * MineRules gives the speed, the turn allowed per step and whether a target qualifies.
 * MineVisuals.Accept keeps one view per frame Id, building a model with a trigger collider and
 * Re4MineTarget on first sight and destroying views missing from the latest list. Tick eases each
 * view toward its last point and drops views unseen for over 2 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace RE4Company
{
    public static class MineRules
    {
        public const int Rate = 30;
        public const int FlightTicks = 211;
        public const int AttachedTicks = 151;
        public const int InitialWait = 3;
        /// <summary>
        /// Angles are in radians, since Turn compares them with Math.Acos.
        /// </summary>
        public const double TurnStep = 0.39269909262657166;
        public const double MinimumAngle = 0.001745329326569974;
        public const double MaximumAngle = 2.5307274858156843;
        /// <summary>
        /// At scale 1, a dart moves at 45, or 22.5 while homing.
        /// </summary>
        public static double Speed(bool homing, double scale) => 45 * scale * (homing ? 0.5 : 1);
        /// <summary>
        /// With dot 0.95 the angle is about 0.318 and is returned whole. With dot 0.9 it is about
        /// 0.451, capped to TurnStep. With dot -0.9 it is about 2.69, above MaximumAngle, so no
        /// turn. Distances under 0.1 * scale also give 0.
        /// </summary>
        public static double Turn(double dot, double distance, double scale)
        {
            if (!double.IsFinite(dot) || distance < 0.1 * scale) return 0;
            double angle = Math.Acos(Math.Clamp(dot, -1, 1));
            return angle >= MinimumAngle && angle <= MaximumAngle ? Math.Min(angle, TurnStep) : 0;
        }
        /// <summary>
        /// Targets must be in front (dot &gt;= 0); only the initial search ignores the 15 * scale
        /// range.
        /// </summary>
        public static bool Candidate(double dot, double distance, double scale, bool initial) =>
            double.IsFinite(dot) && dot >= 0 && (initial || distance <= 15 * scale);
    }

    [Serializable]
    public sealed class MineVisualFrame
    {
        public long Id;
        public Vector3 Position;
        public Vector3 Direction;
        public int Beeps;
    }

    public sealed class Re4MineTarget : MonoBehaviour
    {
        public long Id;
    }

    public static class MineVisuals
    {
        private sealed class View { public GameObject Root; public Vector3 Point, Direction; public float Seen;
            public int Beeps; }
        private static readonly Dictionary<long, View> views = new Dictionary<long, View>();

        /// <summary>
        /// A null list counts as empty and removes every view; more than 64 frames are ignored and
        /// leave all views as they are.
        /// </summary>
        public static void Accept(List<MineVisualFrame> frames)
        {
            frames = frames ?? new List<MineVisualFrame>();
            if (frames.Count > 64) return;
            var ids = new HashSet<long>();
            foreach (MineVisualFrame frame in frames)
            {
                ids.Add(frame.Id);
                if (!views.TryGetValue(frame.Id, out View view) || view.Root == null)
                {
                    var root = new GameObject("Original RE4 mine dart"); root.layer = 6;
                    GameObject model = Assets.Model("projectile_mine"); model.transform.SetParent(root.transform, false);
                    model.transform.localScale = Vector3.one * 1.36003529f;
                    var collider = root.AddComponent<SphereCollider>(); collider.isTrigger = true;
                    collider.radius = 0.065f; var target = root.AddComponent<Re4MineTarget>();
                    target.Id = frame.Id; root.transform.position = frame.Position;
                    // A new view starts at the frame's beep count, so the sound plays only when a
                    // later frame raises it.
                    views[frame.Id] = view = new View { Root = root, Beeps = frame.Beeps };
                }
                if (frame.Beeps > view.Beeps) Assets.Play("core", 10, frame.Position, 0.5f);
                view.Beeps = frame.Beeps;
                view.Point = frame.Position; view.Direction = frame.Direction; view.Seen = Time.unscaledTime;
            }
            foreach (long id in views.Keys.Where(id => !ids.Contains(id)).ToArray())
            {
                if (views[id].Root != null) UnityEngine.Object.Destroy(views[id].Root); views.Remove(id);
            }
        }

        /// <summary>
        /// Views expire after 2 seconds of unscaled time without a frame, or on disconnect. The
        /// lerp factor 1 - exp(-25 * dt) closes about 34% of the gap at 60 frames per second. The
        /// model faces away from Direction.
        /// </summary>
        public static void Tick()
        {
            foreach (KeyValuePair<long, View> pair in views.ToArray())
            {
                View view = pair.Value;
                if (view.Root == null || !Session.Connected || Time.unscaledTime - view.Seen > 2)
                {
                    if (view.Root != null) UnityEngine.Object.Destroy(view.Root);
                    views.Remove(pair.Key); continue;
                }
                Transform t = view.Root.transform;
                t.position = Vector3.Lerp(t.position, view.Point, 1 - Mathf.Exp(-25 * Time.deltaTime));
                if (view.Direction.sqrMagnitude > 0.01f)
                    t.rotation = Quaternion.LookRotation(-view.Direction, Vector3.up);
            }
        }

        public static void Clear()
        {
            foreach (View view in views.Values)
                if (view.Root != null) UnityEngine.Object.Destroy(view.Root);
            views.Clear();
        }
    }
}
