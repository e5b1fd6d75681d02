// Stand-in for Unity Input System (UnityEngine.InputSystem): keyboard, mouse and their controls, state set by the host per frame.
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Only a subset of Unity's keys, in another order, so the numbers behind them differ from
    /// Unity's Key, where Space is 1 and A is 15; here A is 22. Casting a Key to or from int
    /// therefore does not match the real enum, and looking up a key missing here fails.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Escape, Backspace, Delete, Insert, Home, End, PageUp, PageDown,
        LeftArrow, RightArrow, UpArrow, DownArrow, LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9, NumpadEnter,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class InputControl { public string name; }

    public class InputDevice : InputControl { }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; set; }
        readonly Dictionary<Key, KeyControl> keys;
        public Keyboard()
        {
            keys = Enum.GetValues<Key>().Where(k => k != Key.None).ToDictionary(k => k, k => new KeyControl(k));
            allKeys = new ReadOnlyArray<KeyControl>(keys.Values.ToArray());
            ctrlKey = new ButtonControl { name = "ctrl", parts = [keys[Key.LeftCtrl], keys[Key.RightCtrl]] };
            shiftKey = new ButtonControl { name = "shift", parts = [keys[Key.LeftShift], keys[Key.RightShift]] };
            altKey = new ButtonControl { name = "alt", parts = [keys[Key.LeftAlt], keys[Key.RightAlt]] };
        }
        public KeyControl this[Key key] => keys[key];
        public ReadOnlyArray<KeyControl> allKeys { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl altKey { get; }
        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl tabKey => keys[Key.Tab];
        public KeyControl enterKey => keys[Key.Enter];
        public KeyControl numpadEnterKey => keys[Key.NumpadEnter];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];
        public KeyControl f8Key => keys[Key.F8];
        public KeyControl f9Key => keys[Key.F9];
        /// <summary>Host: sets whether a key is down this frame (call after advancing Time.frameCount).</summary>
        public void Press(Key key, bool down) => keys[key].Press(down);
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; set; }
        public ButtonControl leftButton { get; } = new() { name = "leftButton" };
        public ButtonControl rightButton { get; } = new() { name = "rightButton" };
        public ButtonControl middleButton { get; } = new() { name = "middleButton" };
        public ButtonControl backButton { get; } = new() { name = "backButton" };
        public ButtonControl forwardButton { get; } = new() { name = "forwardButton" };
        public Vector2Control position { get; } = new() { name = "position" };
        /// <summary>Per-frame controls: a value set by the host reads back only in the frame it was set.</summary>
        public Vector2Control delta { get; } = new() { name = "delta", perFrame = true };
        public Vector2Control scroll { get; } = new() { name = "scroll", perFrame = true };
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        bool down; int changed = -1;
        internal ButtonControl[] parts; // composite (e.g. ctrl = left or right ctrl)
        public bool isPressed => parts != null ? parts.Any(p => p.isPressed) : down;
        public bool wasPressedThisFrame => parts != null ? isPressed && parts.Any(p => p.wasPressedThisFrame) : down && changed == Time.frameCount;
        public bool wasReleasedThisFrame => parts != null ? !isPressed && parts.Any(p => p.wasReleasedThisFrame) : !down && changed == Time.frameCount;
        public float ReadValue() => isPressed ? 1f : 0f;
        /// <summary>Host: sets the button state for the current frame (Time.frameCount).</summary>
        public void Press(bool down) { if (down != this.down) { this.down = down; changed = Time.frameCount; } }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(Key key) { keyCode = key; name = key.ToString(); }
        public Key keyCode { get; }
    }

    public class Vector2Control : InputControl
    {
        Vector2 value; int frame; internal bool perFrame;
        public Vector2 ReadValue() => perFrame && frame != Time.frameCount ? default : value;
        /// <summary>Host: sets the value (per-frame controls keep it for the current frame only).</summary>
        public void Set(Vector2 v) { value = v; frame = Time.frameCount; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<T> : IEnumerable<T>
    {
        readonly T[] items;
        public ReadOnlyArray(T[] items) => this.items = items ?? [];
        /// <summary>
        /// A default ReadOnlyArray holds a null array, so Count and the indexer throw a
        /// NullReferenceException. Unity's gives a Count of zero. Enumerating a default one still
        /// yields nothing here, since the enumerator swaps null for an empty array.
        /// </summary>
        public int Count => items.Length;
        public T this[int index] => items[index];
        public Enumerator GetEnumerator() => new(items);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public struct Enumerator : IEnumerator<T>
        {
            readonly T[] items; int index;
            internal Enumerator(T[] items) { this.items = items ?? []; index = -1; }
            public bool MoveNext() => ++index < items.Length;
            public T Current => items[index];
            object IEnumerator.Current => Current;
            public void Reset() => index = -1;
            public void Dispose() { }
        }
    }
}
