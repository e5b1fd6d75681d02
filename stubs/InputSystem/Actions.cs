// Stand-in for Unity Input System (UnityEngine.InputSystem): actions with their bindings and callbacks, their asset, the input update and the UI input module (clicks and Enter).
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public class InputAction
    {
        public InputAction(string name = null) => this.name = name;
        public string name { get; }
        /// <summary>The action's current value (float for buttons, Vector2 for sticks, look and composites); set from its bindings each input update, or by the host where it has none.</summary>
        public object value;
        public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;
        public bool IsPressed() => value is bool b ? b : value is float f && f >= 0.5f;
        public InputActionPhase phase { get; private set; } = InputActionPhase.Waiting;
        public event Action<CallbackContext> started, performed, canceled;

        // Each binding is one control path, or the four parts of a 2D vector composite (up, down, left, right).
        readonly List<string[]> bindings = new();
        public void AddBinding(string path) => bindings.Add(new[] { path });
        public CompositeSyntax AddCompositeBinding(string composite) { var parts = new string[4]; bindings.Add(parts); return new CompositeSyntax(parts); }
        public readonly struct CompositeSyntax
        {
            readonly string[] parts;
            internal CompositeSyntax(string[] parts) => this.parts = parts;
            public CompositeSyntax With(string part, string path) { parts[Array.IndexOf(new[] { "up", "down", "left", "right" }, part.ToLowerInvariant())] = path; return this; }
        }

        static object Read(string path)
        {
            if (path == null) return 0f;
            string device = path.Substring(1, path.IndexOf('>') - 1), control = path.Substring(path.IndexOf('/') + 1);
            if (device == "Keyboard") return Keyboard.current != null && Enum.TryParse(control, true, out Key key) ? Keyboard.current[key].ReadValue() : 0f;
            var mouse = Mouse.current;
            if (mouse == null) return 0f;
            return control switch
            {
                "leftButton" => mouse.leftButton.ReadValue(), "rightButton" => mouse.rightButton.ReadValue(), "middleButton" => mouse.middleButton.ReadValue(),
                "delta" => mouse.delta.ReadValue(), "scroll" => mouse.scroll.ReadValue(), _ => 0f,
            };
        }

        // Reads the bound controls; a button starts and performs when pressed and cancels when released, a value performs while it is non-zero.
        internal void Refresh()
        {
            if (bindings.Count == 0) return;
            object now = null;
            foreach (var b in bindings)
            {
                object v = b.Length == 1 ? Read(b[0]) : new Vector2((float)Read(b[3]) - (float)Read(b[2]), (float)Read(b[0]) - (float)Read(b[1]));
                if (now == null || Magnitude(v) > Magnitude(now)) now = v;
            }
            value = now;
            bool actuated = Magnitude(now) >= (now is float ? 0.5f : 0.0001f);
            if (actuated && phase != InputActionPhase.Performed) { Raise(started, InputActionPhase.Started); Raise(performed, InputActionPhase.Performed); }
            else if (actuated && now is Vector2) Raise(performed, InputActionPhase.Performed);
            else if (!actuated && phase == InputActionPhase.Performed) { Raise(canceled, InputActionPhase.Canceled); phase = InputActionPhase.Waiting; }
        }
        static float Magnitude(object v) => v is Vector2 v2 ? v2.magnitude : v is float f ? Math.Abs(f) : 0f;
        void Raise(Action<CallbackContext> callbacks, InputActionPhase to) { phase = to; callbacks?.Invoke(new CallbackContext { action = this, phase = to }); }

        public struct CallbackContext
        {
            public InputAction action { get; set; }
            public InputActionPhase phase { get; set; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
            public TValue ReadValue<TValue>() where TValue : struct => action == null ? default : action.ReadValue<TValue>();
        }
    }

    public class InputActionAsset
    {
        /// <summary>Host: the actions this asset holds.</summary>
        public readonly List<InputAction> actions = new();
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            foreach (var a in actions) if (string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) return a;
            if (throwIfNotFound) throw new ArgumentException("Action not found: " + actionNameOrId, nameof(actionNameOrId));
            return null;
        }
    }

    public static class InputSystem
    {
        public static InputActionAsset actions { get; set; }
        /// <summary>The input update the engine runs at the start of each frame: every action reads its bound controls.</summary>
        public static void Update() { if (actions != null) foreach (var a in actions.actions.ToArray()) a.Refresh(); }
    }
}

namespace UnityEngine.InputSystem.UI
{
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    /// <summary>The event system's UI input, processed each frame while its event system is current: a left click pressed and released over the same
    /// handler clicks it (the press moves the selection), and Enter submits to the selected object.</summary>
    public class InputSystemUIInputModule : MonoBehaviour
    {
        readonly List<RaycastResult> hits = new();
        GameObject pressed;
        public void AssignDefaultActions() { }

        void Update()
        {
            var events = GetComponent<EventSystem>(); var mouse = Mouse.current; var keyboard = Keyboard.current;
            if (events == null || EventSystem.current != events) return;
            if (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.leftButton.wasReleasedThisFrame))
            {
                var pointer = new PointerEventData(events) { position = mouse.position.ReadValue() };
                events.RaycastAll(pointer, hits);
                var over = hits.Count > 0 ? hits[0].gameObject : null;
                var handler = Handler<IPointerClickHandler>(over);
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    pressed = handler;
                    var selectable = over != null ? over.GetComponentInParent<Selectable>() : null;
                    if (selectable == null || selectable.gameObject != events.currentSelectedGameObject) events.SetSelectedGameObject(null);
                    if (selectable != null && selectable.IsInteractable() && selectable.navigation.mode != Navigation.Mode.None) events.SetSelectedGameObject(selectable.gameObject);
                }
                else { if (handler != null && handler == pressed) foreach (var h in handler.GetComponents<IPointerClickHandler>()) h.OnPointerClick(pointer); pressed = null; }
            }
            var selected = events.currentSelectedGameObject;
            if (keyboard != null && selected != null && selected.activeInHierarchy && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))
                foreach (var h in selected.GetComponents<ISubmitHandler>()) h.OnSubmit(new BaseEventData(events));
        }

        // The nearest object up from the hit with an active, enabled handler, as the engine's event execution finds it.
        static GameObject Handler<T>(GameObject hit)
        {
            for (var t = hit != null ? hit.transform : null; t != null; t = t.parent)
                if (t.GetComponents<T>().Any(h => h is Behaviour b && b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }
    }
}
