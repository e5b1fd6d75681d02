/*
 * Merges addon weapon and character definitions from GameApi into the game's catalogs and wraps
 * the callbacks those definitions carry. AddonCatalogs.Rebuild clones a built-in template for each
 * addon entry, then reassigns WeaponSpec.All and PlayableCharacters.All with built-ins first and
 * addon entries after them. AddonContent serves the runtime side: it checks model factories,
 * applies poses, forwards sound and animation calls to addon code, and maps characters to and from
 * string ids. Exceptions from addon callbacks go to GameApi.Report instead of propagating.
 */
namespace RE4Company;

using System.Linq;
using GameNetcodeStuff;
using ResidentEvil.API;
using UnityEngine;
using Unity.Netcode;

// Binds runtime addon records to every internal catalog. Built-ins stay first, so numeric saves, shops and network
// messages remain compatible whether or not third-party packages are installed.
internal static class AddonCatalogs
{
	/// <summary>
	/// Snapshot of the built-in catalogs taken before Rebuild reassigns them; every Rebuild starts
	/// from it, so repeated calls replace earlier addon entries instead of appending more.
	/// </summary>
	private static readonly WeaponSpec[] weapons = WeaponSpec.All.ToArray();
	private static readonly PlayableCharacter[] characters = PlayableCharacters.All.ToArray();

	internal static void Rebuild(System.Func<string, string> resolve)
	{
		var addonWeapons = GameApi.Weapons.Select(def =>
		{
			// Each addon weapon copies the built-in spec its Template indexes, then has its stats
			// overwritten. Damage uses Math.Round's default to-even rounding, so 2.5 becomes 2 and
			// 3.5 becomes 4; a missing price becomes -1.
			WeaponSpec spec = weapons[(int)def.Template].Clone(); spec.Addon = def; spec.ReferenceIndex = (int)def.Template; spec.Name = def.Id;
			spec.Capacity = def.Capacity; spec.Power = (int)System.Math.Round(def.Damage); spec.Interval = def.Interval;
			spec.Reload = def.ReloadSeconds; spec.Range = def.Range; spec.Spread = def.Spread; spec.Pellets = def.Pellets;
			spec.Burst = def.Burst; spec.Automatic = def.Automatic; spec.Infinite = def.Infinite; spec.Width = def.Item.Width;
			spec.Height = def.Item.Height; spec.Price = def.Item.PurchasePrice ?? -1;
			// If the resolver returns null, the raw addon ammo id is kept.
			if (def.AmmoId != null) spec.Ammo = resolve(def.AmmoId) ?? def.AmmoId;
			return spec;
		}).ToArray();
		var addonCharacters = GameApi.Characters.Select((def, i) =>
		{
			PlayableCharacter template = characters[(int)def.Template];
			// Addon characters are numbered after the built-ins: with 5 built-ins the first addon
			// gets 5. Bank and parts come from the template character.
			return new PlayableCharacter(characters.Length + i, def.Id, def.Name, template.Bank, template.Parts) { Addon = def, ReferenceKind = (int)def.Template };
		}).ToArray();
		ScopeRules.ResolveWeapon = WeaponSpec.Template;
		WeaponSpec.All = weapons.Concat(addonWeapons).ToArray();
		PlayableCharacters.All = characters.Concat(addonCharacters).ToArray();
	}
}

internal static class AddonContent
{
	internal static void Rebuild() => AddonCatalogs.Rebuild(AddonBridge.Kind);

	/// <summary>
	/// Only a fresh instance in a scene passes, not a prefab asset, and nothing under it (inactive
	/// children included) may carry a NetworkObject; a rejected instance is destroyed before the
	/// throw.
	/// </summary>
	internal static GameObject Model(System.Func<object> factory, string id)
	{
		GameObject value = factory() as GameObject;
		if (value == null) throw new System.InvalidOperationException(id + " model factory must return a new GameObject");
		if (!value.scene.IsValid()) throw new System.InvalidOperationException(id + " factory returned an asset; instantiate it first");
		if (value.GetComponentInChildren<NetworkObject>(true) != null)
		{
			UnityEngine.Object.Destroy(value);
			throw new System.InvalidOperationException("Visual factories cannot supply NetworkObjects");
		}
		return value;
	}
	internal static Vector3 ToVector3(Position p) => new(p.X, p.Y, p.Z);

	internal static void Transform(Transform target, ModelTransform pose)
	{
		target.localPosition = ToVector3(pose.Offset); target.localRotation = Quaternion.Euler(ToVector3(pose.EulerAngles));
		target.localScale = Vector3.one * pose.Scale;
	}

	/// <summary>
	/// Returns false when there is no addon sound callback or it throws. The last context value is
	/// 0.35 for reloads, 0.5 for other local sounds and 0.425 for remote ones.
	/// </summary>
	internal static bool Sound(int weapon, WeaponSound sound, Vector3 at, bool local)
	{
		WeaponDefinition d = WeaponSpec.All[weapon].Addon;
		if (d?.PlaySound == null) return false;
		try
		{
			d.PlaySound(new WeaponAudioContext(d.Id, sound, new Position(at.x, at.y, at.z), local, (sound == WeaponSound.Reload ? .7f : local ? 1f : .85f) * .5f));
			return true;
		}
		catch (System.Exception exception) { GameApi.Report(d.Id, exception); return false; }
	}

	internal static Transform Anchor(GameObject root, string path) => string.IsNullOrEmpty(path) ? null : root.transform.Find(path);
	internal static void Animate(PlayableCharacter character, GameObject root, PlayerControllerB player, ActorPose pose, bool native, Vector3 velocity)
	{
		CharacterDefinition d = character.Addon;
		// Only addon characters with a model factory are animated, and Animate itself is optional.
		// Action is empty unless the pose is acting.
		if (d?.CreateModel == null) return;
		try { d.Animate?.Invoke(new CharacterAnimationContext(root, player, d.Id, AddonBridge.Id(WeaponSpec.All[pose.Weapon].Name), pose.Acting ? pose.Action : "",
			pose.Age, pose.Duration, Time.deltaTime, pose.Armed, pose.Aiming, player.isCrouching, pose.Climbing, pose.Airborne, native,
			new Position(velocity.x, velocity.y, velocity.z), new Position(pose.Direction.x, pose.Direction.y, pose.Direction.z),
			CombatImpact.CaptureClip?.Invoke(player.actualClientId) ?? "", MercRestraints.Held(player.actualClientId))); }
		catch (System.Exception exception) { GameApi.Report(d.Id, exception); }
	}

	/// <summary>
	/// Built-in characters use "re4:" plus their key; Character returns null when no id matches.
	/// </summary>
	internal static string CharacterId(PlayableCharacter c) => c.Addon?.Id ?? "re4:" + c.Key;
	internal static PlayableCharacter Character(string id) => PlayableCharacters.All.FirstOrDefault(c => CharacterId(c) == id);
}

// An optional mod/body supplies Muzzle. Otherwise the bank geometry derived in AimLaser decides the origin.
internal sealed class AddonWeaponMuzzle : MonoBehaviour { public Transform Marker; }
