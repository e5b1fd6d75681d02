// Stand-in for Unity Input System (UnityEngine.InputSystem): actions, their asset and the UI input module.
#nullable disable
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public class InputAction
    {
        public InputAction(string name = null) => this.name = name;
        public string name { get; }
        /// <summary>Host: the action's current value (bool/float for buttons, Vector2 for sticks/look).</summary>
        public object value;
        public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;
        public bool IsPressed() => value is bool b ? b : value is float f && f >= 0.5f;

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
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour
    {
        public void AssignDefaultActions() { }
    }
}
