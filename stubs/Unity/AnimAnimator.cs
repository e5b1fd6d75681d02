// Stand-in for UnityEngine (engine) animation: Animator keeping its settings and parameters, controllers, avatars, clips (no playback).
#nullable disable
using System.Collections.Immutable;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Avatar : Object { }
    public class RuntimeAnimatorController : Object { }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        /// <summary>Poses the object at a time in the clip; clips hold no curves here, so nothing moves.</summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class Animator : Behaviour
    {
        ImmutableDictionary<string, bool> bools = ImmutableDictionary<string, bool>.Empty; // immutable: clones must not share
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public void SetBool(string name, bool value) => bools = bools.SetItem(name, value);
        public bool GetBool(string name) => bools.TryGetValue(name, out var v) && v;
        /// <summary>Sets the trigger; with no state machine to consume it, it stays set.</summary>
        public void SetTrigger(string name) => SetBool(name, true);
        public void Rebind() { }
    }
}
