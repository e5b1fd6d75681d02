/*
 * Holds two helpers: input bindings read through Unity's Input System, and an optional reflection
 * bridge to ModelReplacementAPI. Initialize registers each binding in a list and an id map, each
 * backed by a BepInEx config string that is re-parsed lazily when it changes. Pressed and Held
 * check modifiers first, then a wheel, mouse or key input. Assign and Reset write the config,
 * increment Revision and block reads briefly. The bridge patches the API's view-state query so the
 * local player renders in third person, and reaches its body, bones and renderers through cached
 * reflection, logging each distinct error once.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;
namespace RE4Company;
public static class ModBindings
{
	/// <summary>
	/// One action's binding: its config entry plus a parsed form of the last string it saw. The
	/// fields from CachedValue onward only hold meaning after EnsureParsed has run.
	/// </summary>
	public sealed class Binding
	{
		public readonly string Id;

		public readonly string Label;

		public readonly string Default;

		public readonly ConfigEntry<string> Config;

		internal string CachedValue;

		internal bool ModCtrl;

		internal bool ModShift;

		internal bool ModAlt;

		internal Key? ParsedKey;

		/// <summary>
		/// 0 means no mouse button; 1 to 5 are left, right, middle, back and forward, in the order
		/// MouseBtn maps them.
		/// </summary>
		internal int MouseButton;

		/// <summary>
		/// +1 means wheel up, -1 means wheel down, and 0 means this is not a wheel binding.
		/// </summary>
		internal int WheelDir;

		/// <summary>
		/// Modifier tokens other than Ctrl, Shift and Alt. Button resolves them by name at read
		/// time, and all of them must be held.
		/// </summary>
		internal string[] ExtraMods = Array.Empty<string>();

		public Binding(ConfigFile config, string id, string label, string value)
		{
			Id = id;
			Label = label;
			Default = value;
			Config = config.Bind("Controls", id, value, "Key or MouseLeft/MouseRight/MouseMiddle/MouseBack/MouseForward/WheelUp/WheelDown. Optional Ctrl+, Shift+, Alt+ modifiers. Set None to unbind. Escape remains the menu cancel key.");
		}

		internal void EnsureParsed()
		{
			string text = Config.Value ?? "";
			// Parsing reruns only when the config string differs from the last one parsed, so
			// config edits take effect on the next read. The first call always parses because
			// CachedValue starts null.
			if (CachedValue == text)
			{
				return;
			}
			CachedValue = text;
			ModCtrl = (ModShift = (ModAlt = false));
			ParsedKey = null;
			MouseButton = 0;
			WheelDir = 0;
			string[] tokens = text.Split('+');
			if (tokens.Length == 0)
			{
				ExtraMods = Array.Empty<string>();
				return;
			}
			List<string> extraMods = null;
			// Every token but the last is a modifier, and the last is the key; e.g. "Ctrl+Shift+R"
			// sets ModCtrl and ModShift and then parses R. Blank tokens are dropped.
			for (int i = 0; i < tokens.Length - 1; i++)
			{
				switch (tokens[i].Trim().ToLowerInvariant())
				{
				case "ctrl":
					ModCtrl = true;
					break;
				case "shift":
					ModShift = true;
					break;
				case "alt":
					ModAlt = true;
					break;
				default:
					if (tokens[i].Trim().Length != 0)
					{
						(extraMods ?? (extraMods = new List<string>())).Add(tokens[i].Trim());
					}
					break;
				}
			}
			ExtraMods = extraMods?.ToArray() ?? Array.Empty<string>();
			string keyToken = tokens[tokens.Length - 1].Trim();
			// Each wheel or mouse match returns early, so one binding holds at most one of a wheel
			// direction, a mouse button or a key.
			if (keyToken.Equals("WheelUp", StringComparison.OrdinalIgnoreCase))
			{
				WheelDir = 1;
				return;
			}
			if (keyToken.Equals("WheelDown", StringComparison.OrdinalIgnoreCase))
			{
				WheelDir = -1;
				return;
			}
			switch (keyToken.ToLowerInvariant())
			{
			case "mouseleft":
				MouseButton = 1;
				return;
			case "mouseright":
				MouseButton = 2;
				return;
			case "mousemiddle":
				MouseButton = 3;
				return;
			case "mouseback":
				MouseButton = 4;
				return;
			case "mouseforward":
				MouseButton = 5;
				return;
			}
			// A lone digit maps to the enum's DigitN names, so "1" becomes Digit1 and is not
			// parsed as a numeric enum value.
			if (keyToken.Length == 1 && char.IsDigit(keyToken[0]))
			{
				keyToken = "Digit" + keyToken;
			}
			// "None", unknown names and numbers that name no Key leave ParsedKey null, so the
			// binding never fires; this is how None unbinds an action.
			if (Enum.TryParse<Key>(keyToken, ignoreCase: true, out var result) && result != Key.None && Enum.IsDefined(typeof(Key), result))
			{
				ParsedKey = result;
			}
		}
	}

	/// <summary>
	/// Kept in registration order; Assign and Reset walk this list.
	/// </summary>
	public static readonly List<Binding> All = new List<Binding>();

	private static readonly Dictionary<string, Binding> byId = new Dictionary<string, Binding>(StringComparer.Ordinal);

	/// <summary>
	/// The last frame on which every read returns false; -1 means no suppression.
	/// </summary>
	private static int suppressThrough = -1;

	/// <summary>
	/// Incremented by every Assign and Reset, so a change can be detected by comparing against a
	/// stored value.
	/// </summary>
	public static int Revision { get; private set; }

	private static void Add(string id, string label, string value, ConfigFile config)
	{
		Binding item = new Binding(config, id, label, value);
		All.Add(item);
		byId[id] = item;
	}

	public static void Initialize(ConfigFile config)
	{
		// Clearing first lets a repeat call rebuild the bindings without duplicates. Several
		// defaults are shared on purpose: R for Reload and Rotate, and the wheel for both zoom and
		// weapon switching.
		All.Clear();
		byId.Clear();
		Add("OutfitMode", "Outfit mode (ship)", "F6", config);
		Add("Inventory", "Inventory", "Tab", config);
		Add("Aim", "Aim", "MouseRight", config);
		Add("Attack", "Fire / knife", "MouseLeft", config);
		Add("Reload", "Reload", "R", config);
		Add("Kick", "Kick / break free", "Q", config);
		Add("Flashlight", "Flashlight", "F", config);
		Add("Drop", "Drop weapon", "G", config);
		Add("Heal", "Quick heal", "H", config);
		Add("FirstPerson", "First person", "F5", config);
		Add("Voice", "Voice callout", "B", config);
		Add("Rotate", "Rotate case item", "R", config);
		Add("NextPickup", "Next pickup", "E", config);
		Add("ScopeZoomIn", "Scope zoom in", "WheelUp", config);
		Add("ScopeZoomOut", "Scope zoom out", "WheelDown", config);
		Add("PreviousWeapon", "Previous weapon", "WheelUp", config);
		Add("NextWeapon", "Next weapon", "WheelDown", config);
		Add("QuickTurn", "Quick turn", "None", config);
	}

	/// <summary>
	/// Resolves a mouse or keyboard name to its control, for extra modifiers and for capture. It
	/// returns null when the device is absent or the name is not a valid Key.
	/// </summary>
	private static ButtonControl Button(string name)
	{
		Mouse current = Mouse.current;
		switch (name.ToLowerInvariant())
		{
		case "mouseleft":
			if (current == null)
			{
				break;
			}
			return current.leftButton;
		case "mouseright":
			if (current != null)
			{
				return current.rightButton;
			}
			break;
		case "mousemiddle":
			if (current != null)
			{
				return current.middleButton;
			}
			break;
		case "mouseback":
			if (current != null)
			{
				return current.backButton;
			}
			break;
		case "mouseforward":
			if (current != null)
			{
				return current.forwardButton;
			}
			break;
		}
		if (name.Length == 1 && char.IsDigit(name[0]))
		{
			name = "Digit" + name;
		}
		if (!Enum.TryParse<Key>(name, ignoreCase: true, out var result))
		{
			return null;
		}
		if (result == Key.None || !Enum.IsDefined(typeof(Key), result))
		{
			return null;
		}
		return Keyboard.current?[result];
	}

	private static ButtonControl MouseBtn(int kind)
	{
		Mouse current = Mouse.current;
		if (current == null)
		{
			return null;
		}
		return kind switch
		{
			1 => current.leftButton, 
			2 => current.rightButton, 
			3 => current.middleButton, 
			4 => current.backButton, 
			5 => current.forwardButton, 
			_ => null, 
		};
	}

	/// <summary>
	/// Shared by Pressed and Held. It returns false during suppression, for an unknown id, or when
	/// any required modifier is up, and only then checks the bound input.
	/// </summary>
	private static bool Read(string id, bool held)
	{
		if (Time.frameCount <= suppressThrough)
		{
			return false;
		}
		if (!byId.TryGetValue(id, out var binding))
		{
			return false;
		}
		binding.EnsureParsed();
		Keyboard current = Keyboard.current;
		// Required modifiers must be held, but other modifiers are not required to be up, so
		// holding Ctrl still lets a plain R binding fire.
		if (binding.ModCtrl && current?.ctrlKey.isPressed != true)
		{
			return false;
		}
		if (binding.ModShift && current?.shiftKey.isPressed != true)
		{
			return false;
		}
		if (binding.ModAlt && current?.altKey.isPressed != true)
		{
			return false;
		}
		for (int i = 0; i < binding.ExtraMods.Length; i++)
		{
			ButtonControl buttonControl = Button(binding.ExtraMods[i]);
			if (buttonControl?.isPressed != true)
			{
				return false;
			}
		}
		// Wheel bindings ignore held. They are true on any frame whose scroll delta has the
		// matching sign.
		if (binding.WheelDir != 0)
		{
			float wheel = Mouse.current?.scroll.ReadValue().y ?? 0f;
			if (binding.WheelDir <= 0)
			{
				return wheel < 0f;
			}
			return wheel > 0f;
		}
		ButtonControl buttonControl2;
		if (binding.MouseButton == 0)
		{
			Key? parsedKey = binding.ParsedKey;
			buttonControl2 = parsedKey.HasValue ? current?[parsedKey.GetValueOrDefault()] : null;
		}
		else
		{
			buttonControl2 = MouseBtn(binding.MouseButton);
		}
		// Held uses isPressed; Pressed uses wasPressedThisFrame, which is true only on the frame
		// the press begins.
		if (held)
		{
			return buttonControl2?.isPressed ?? false;
		}
		return buttonControl2?.wasPressedThisFrame ?? false;
	}

	public static bool Pressed(string id)
	{
		return Read(id, held: false);
	}

	public static bool Held(string id)
	{
		return Read(id, held: true);
	}

	/// <summary>
	/// Display text taken straight from the config string: Digit is stripped and left and right
	/// mouse are shortened. An unknown id shows None.
	/// </summary>
	public static string Label(string id)
	{
		if (!byId.TryGetValue(id, out var value))
		{
			return "None";
		}
		return value.Config.Value.Replace("Digit", "").Replace("MouseLeft", "LMB").Replace("MouseRight", "RMB");
	}

	public static void Assign(string id, string value)
	{
		// First throws InvalidOperationException when the id was never registered.
		All.First((Binding b) => b.Id == id).Config.Value = value;
		Revision++;
		// Blocks every binding read for the rest of this frame and all of the next.
		suppressThrough = Time.frameCount + 1;
	}

	public static void Reset()
	{
		foreach (Binding item in All)
		{
			item.Config.Value = item.Default;
		}
		Revision++;
		suppressThrough = Time.frameCount + 1;
	}

	/// <summary>
	/// Reads this frame's input as a binding string in the format EnsureParsed accepts. It returns
	/// Cancel for Escape, None for Backspace or Delete, or null when nothing new was pressed.
	/// </summary>
	public static string Capture()
	{
		Keyboard current = Keyboard.current;
		if (current?.escapeKey.wasPressedThisFrame == true)
		{
			return "Cancel";
		}
		string text = "";
		if (current?.ctrlKey.isPressed == true)
		{
			text += "Ctrl+";
		}
		if (current?.shiftKey.isPressed == true)
		{
			text += "Shift+";
		}
		if (current?.altKey.isPressed == true)
		{
			text += "Alt+";
		}
		if (current != null)
		{
			ReadOnlyArray<KeyControl>.Enumerator enumerator = current.allKeys.GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					KeyControl key = enumerator.Current;
					// Modifier keys are skipped, so holding Ctrl alone keeps waiting. The first
					// other key in allKeys order wins.
					if (key.wasPressedThisFrame && key.keyCode != Key.LeftCtrl && key.keyCode != Key.RightCtrl && key.keyCode != Key.LeftShift && key.keyCode != Key.RightShift && key.keyCode != Key.LeftAlt && key.keyCode != Key.RightAlt)
					{
						// E.g. Ctrl held and R pressed gives "Ctrl+R"; Backspace or Delete give
						// None with any modifiers dropped.
						return (key.keyCode == Key.Backspace || key.keyCode == Key.Delete) ? "None" : (text + key.keyCode.ToString());
					}
				}
			}
			finally
			{
				((IDisposable)enumerator).Dispose();
			}
		}
		// Mouse buttons are checked only when no key was pressed this frame, and the wheel only
		// after them.
		string[] mouseNames = new string[5] { "MouseLeft", "MouseRight", "MouseMiddle", "MouseBack", "MouseForward" };
		foreach (string name in mouseNames)
		{
			if (Button(name)?.wasPressedThisFrame ?? false)
			{
				return text + name;
			}
		}
		float wheel = Mouse.current?.scroll.ReadValue().y ?? 0f;
		if (wheel != 0f)
		{
			return text + ((wheel > 0f) ? "WheelUp" : "WheelDown");
		}
		return null;
	}
}
/// <summary>
/// Every lookup of the optional API goes through reflection by name. Each accessor catches its own
/// exceptions and falls back to native behaviour.
/// </summary>
internal static class ModelReplacementCompat
{
	private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

	/// <summary>
	/// Both caches are keyed by runtime type and name, and they store misses as null so a failed
	/// lookup is not repeated.
	/// </summary>
	private static readonly Dictionary<(Type Type, string Name), MemberInfo> members = new Dictionary<(Type, string), MemberInfo>();

	private static readonly Dictionary<(Type Type, string Name), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

	private static readonly HashSet<string> warned = new HashSet<string>();

	/// <summary>
	/// Null when the API is absent or setup failed; Body then returns null and every accessor falls
	/// back.
	/// </summary>
	private static Type bodyType;

	public static void Clear()
	{
		ReplacementViewHook.ThirdPerson = null;
		members.Clear();
		methods.Clear();
		warned.Clear();
		bodyType = null;
	}

	private static object Read(object obj, string name)
	{
		if (obj == null)
		{
			return null;
		}
		(Type, string) key = (obj.GetType(), name);
		if (!members.TryGetValue(key, out var value))
		{
			// Walks the base types because reflection on a derived type does not return its bases'
			// private members. At each level a field wins over a property.
			for (Type type = key.Item1; type != null && value == null; type = type.BaseType)
			{
				value = type.GetField(name, Flags);
				if (value == null)
				{
					value = type.GetProperty(name, Flags);
				}
			}
			members[key] = value;
		}
		return (value as FieldInfo)?.GetValue(obj) ?? (value as PropertyInfo)?.GetValue(obj);
	}

	private static object Call(object obj, string name, params object[] args)
	{
		if (obj == null)
		{
			return null;
		}
		(Type, string) key = (obj.GetType(), name);
		if (!methods.TryGetValue(key, out var value))
		{
			// Takes the first method whose name and parameter count match, without comparing
			// parameter types.
			methods[key] = (value = (from m in obj.GetType().GetMethods(Flags)
				where m.Name == name && m.GetParameters().Length == args.Length
				select m).FirstOrDefault());
		}
		return value?.Invoke(obj, args);
	}

	private static void Warn(Exception e)
	{
		// Uses the inner exception because Invoke wraps exceptions thrown inside the target.
		string message = (e.InnerException ?? e).Message;
		if (warned.Add(message))
		{
			Plugin.Log("ModelReplacementAPI compatibility: " + message);
		}
	}

	public static void Initialize(Harmony harmony)
	{
		bodyType = AccessTools.TypeByName("ModelReplacement.BodyReplacementBase");
		Type type = AccessTools.TypeByName("ModelReplacement.ViewStateManager");
		MethodInfo getViewState = ((type == null) ? null : AccessTools.Method(type, "GetViewState"));
		// Both types must exist, or the integration stays off.
		if (bodyType == null || getViewState == null)
		{
			bodyType = null;
			return;
		}
		try
		{
			// The enum must have a ThirdPerson member; otherwise the throw reaches the catch
			// below, which clears the hook and bodyType.
			if (!getViewState.ReturnType.IsEnum || !Enum.GetNames(getViewState.ReturnType).Contains("ThirdPerson"))
			{
				throw new InvalidOperationException("Unsupported view-state enum; keeping native rendering");
			}
			ReplacementViewHook.ThirdPerson = delegate(object instance)
			{
				try
				{
					// Third person is forced only for the local player in outfit mode while alive
					// and controlled. The player is read from the patched instance's controller
					// member.
					if (!(Read(instance, "controller") is PlayerControllerB player) || player == null || player != Controller.Player || !OutfitMode.Enabled(player) || !player.isPlayerControlled || player.isPlayerDead)
					{
						return false;
					}
					return Shoulder(player);
				}
				catch (Exception e)
				{
					Warn(e);
					return false;
				}
			};
			// Before is instantiated with the API's view-state enum type and installed as a
			// Harmony prefix on GetViewState.
			MethodInfo method = typeof(ReplacementViewHook).GetMethod("Before").MakeGenericMethod(getViewState.ReturnType);
			harmony.Patch(getViewState, new HarmonyMethod(method));
			Plugin.Log("Optional ModelReplacementAPI view-state and avatar integration enabled.");
		}
		catch (Exception e)
		{
			Warn(e);
			ReplacementViewHook.ThirdPerson = null;
			bodyType = null;
		}
	}

	/// <summary>
	/// True only when the gameplay camera sits at least 0.65 units from the combat origin.
	/// </summary>
	private static bool Shoulder(PlayerControllerB p)
	{
		if (!(p.gameplayCamera == null))
		{
			return Vector3.Distance(p.gameplayCamera.transform.position, Controller.CombatOrigin(p)) >= 0.65f;
		}
		return false;
	}

	private static Component Body(PlayerControllerB p)
	{
		if (bodyType == null)
		{
			return null;
		}
		Component component = p.GetComponent(bodyType);
		// A missing IsActive member counts as active; a body with no replacementModel is treated
		// as absent.
		if (component == null || ((Read(component, "IsActive") is bool isActive) && !isActive) || !(Read(component, "replacementModel") is GameObject gameObject) || gameObject == null)
		{
			return null;
		}
		return component;
	}

	public static bool Active(PlayerControllerB p)
	{
		try
		{
			return Body(p) != null;
		}
		catch (Exception e)
		{
			Warn(e);
			return false;
		}
	}

	public static Transform Bone(PlayerControllerB p, string bone)
	{
		try
		{
			Component component = Body(p);
			if (component == null)
			{
				return null;
			}
			// Looks the bone up through the body's avatar; any result that is not a Transform
			// becomes null.
			return Call(Read(component, "avatar"), "GetAvatarTransformFromBoneName", bone) as Transform;
		}
		catch (Exception e)
		{
			Warn(e);
			return null;
		}
	}

	/// <summary>
	/// Runs the avatar's Update only while outfit mode is on for this player.
	/// </summary>
	public static void Pose(PlayerControllerB p)
	{
		if (!OutfitMode.Enabled(p))
		{
			return;
		}
		try
		{
			Component component = Body(p);
			if (!(component == null))
			{
				Call(Read(component, "avatar"), "Update");
			}
		}
		catch (Exception e)
		{
			Warn(e);
		}
	}

	internal static Renderer[] LocalBody(PlayerControllerB p)
	{
		try
		{
			Component component = Body(p);
			if (component != null)
			{
				// Collects renderers from the replacement model and view model, inactive ones
				// included and duplicates removed.
				return (from g in new GameObject[2]
					{
						Read(component, "replacementModel") as GameObject,
						Read(component, "replacementViewModel") as GameObject
					}
					where g != null
					select g).SelectMany((GameObject g) => g.GetComponentsInChildren<Renderer>(includeInactive: true)).Distinct()
					.ToArray();
			}
		}
		catch (Exception e)
		{
			Warn(e);
		}
		// Falls back to the four vanilla player renderers when there is no body or a lookup
		// failed.
		return (from r in new Renderer[4] { p.thisPlayerModel, p.thisPlayerModelLOD1, p.thisPlayerModelLOD2, p.thisPlayerModelArms }
			where r != null
			select r).ToArray();
	}

	public static bool Refresh(PlayerControllerB p)
	{
		try
		{
			Component component = Body(p);
			if (component == null)
			{
				return false;
			}
			// Returns true whenever a body exists, but the view-state update runs only for the
			// local player.
			if (p == Controller.Player)
			{
				Call(Read(component, "viewState"), "UpdateModelReplacement");
			}
			return true;
		}
		catch (Exception e)
		{
			Warn(e);
			return false;
		}
	}
}
