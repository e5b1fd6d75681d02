/*
 * Draws the local player's red aiming laser: a LineRenderer from the muzzle to what the camera
 * aims at, plus a camera-facing impact quad. Tick decides visibility each call and builds the
 * objects on first use. It casts once from the camera to find the aimed point, then again from the
 * muzzle toward that point. MuzzleLocal derives the muzzle from a marker or the weapon mesh and
 * keeps it in a static cache that every instance shares and AimAlignment also reads; Dispose
 * empties it.
 */
namespace RE4Company;

using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

// An independently rendered aiming laser: a thin runtime beam from the muzzle with an impact sprite at its end.
public sealed class AimLaser
{
	/// <summary>
	/// With a bone, Offset is in that bone's space so the muzzle follows its animation; with none,
	/// Offset is already in weapon space.
	/// </summary>
	private readonly struct CachedMuzzle
	{
		public readonly Transform Bone; public readonly Vector3 Offset;
		public CachedMuzzle(Transform bone, Vector3 offset) { Bone = bone; Offset = offset; }
	}
	/// <summary>
	/// Keyed by weapon object; destroyed keys are pruned only once more than 64 entries exist.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<GameObject, CachedMuzzle> muzzles = new();
	private GameObject root; private GameObject dot; private LineRenderer beam;
	private Material material; private Material dotMaterial;
	/// <summary>
	/// Shared scratch buffer for Trace, so at most 128 hits are examined per cast.
	/// </summary>
	private static readonly RaycastHit[] hits = new RaycastHit[128];

	private void Create()
	{
		root = new GameObject("RE4 aiming laser"); Object.DontDestroyOnLoad(root);
		Shader unlit = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color");
		// With neither shader the laser can't be built and Tick's call throws.
		if (unlit == null) throw new System.InvalidOperationException("No supported unlit laser shader");
		material = new Material(unlit) { name = "RE4 red laser" };
		if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", new Color(1f, .005f, .002f, 1f));
		if (material.HasProperty("_Color")) material.SetColor("_Color", Color.red);
		if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", new Color(1.5f, .005f, 0));
		if (material.HasProperty("_EmissiveExposureWeight")) material.SetFloat("_EmissiveExposureWeight", 0);
		if (unlit.name.StartsWith("HDRP/")) UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(material);
		beam = root.AddComponent<LineRenderer>(); beam.sharedMaterial = material;
		beam.useWorldSpace = true; beam.positionCount = 2; beam.startWidth = .0025f; beam.endWidth = .00125f;
		beam.startColor = beam.endColor = Color.red; beam.numCapVertices = 3; beam.alignment = LineAlignment.View;
		beam.shadowCastingMode = ShadowCastingMode.Off; beam.receiveShadows = false;
		beam.lightProbeUsage = LightProbeUsage.Off; beam.reflectionProbeUsage = ReflectionProbeUsage.Off;

		dot = GameObject.CreatePrimitive(PrimitiveType.Quad); dot.name = "RE4 laser impact";
		// Disabled before Destroy because Destroy takes effect only at frame end; until then the
		// quad could still block the laser's own raycasts.
		Collider laserCollider = dot.GetComponent<Collider>(); laserCollider.enabled = false; Object.Destroy(laserCollider);
		dot.transform.SetParent(root.transform, false);
		// A copy of the beam material carries the sprite as a transparent, additively blended surface without depth writes.
		dotMaterial = new Material(material) { name = "Original RE4 laser impact sprite" };
		Texture2D spriteTexture = UiArt.Sprite("laser_dot").texture;
		dotMaterial.mainTexture = spriteTexture;
		if (dotMaterial.HasProperty("_UnlitColorMap")) dotMaterial.SetTexture("_UnlitColorMap", spriteTexture);
		if (dotMaterial.HasProperty("_UnlitColor")) dotMaterial.SetColor("_UnlitColor", new Color(.98039216f, .11764706f, .19607843f, 1f));
		if (dotMaterial.HasProperty("_EmissiveColor")) dotMaterial.SetColor("_EmissiveColor", Color.black);
		dotMaterial.SetFloat("_SurfaceType", 1f); dotMaterial.SetFloat("_BlendMode", 1f); dotMaterial.SetFloat("_ZWrite", 0f);
		dotMaterial.SetFloat("_CullMode", 0f); dotMaterial.SetFloat("_CullModeForward", 0f);
		if (unlit.name.StartsWith("HDRP/")) UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(dotMaterial);
		dotMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
		dotMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
		dotMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
		Renderer renderer = dot.GetComponent<Renderer>(); renderer.sharedMaterial = dotMaterial;
		renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
		renderer.lightProbeUsage = LightProbeUsage.Off; renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
		Plugin.Log("Muzzle-mounted aiming laser initialized.");
	}

	// The muzzle point in weapon space: a supplied marker, otherwise the centre of the mesh's front face,
	// cached per weapon (relative to a skinned bone when the weapon is rigged).
	public static Vector3 MuzzleLocal(GameObject weapon)
	{
		// A marker is read fresh on each call and bypasses the cache.
		if (weapon.GetComponent<AddonWeaponMuzzle>()?.Marker is Transform marker) return weapon.transform.InverseTransformPoint(marker.position);
		if (muzzles.TryGetValue(weapon, out CachedMuzzle cached))
			return cached.Bone != null ? weapon.transform.InverseTransformPoint(cached.Bone.TransformPoint(cached.Offset)) : cached.Offset;
		// Only SkinnedMeshRenderers are scanned; a weapon without one ends with count 0.
		float frontZ = float.NegativeInfinity; Vector3 sum = Vector3.zero; int count = 0;
		System.Collections.Generic.List<(Vector3 Position, Transform Dominant)> front = new();
		foreach (SkinnedMeshRenderer renderer in weapon.GetComponentsInChildren<SkinnedMeshRenderer>(true))
		{
			Mesh mesh = renderer.sharedMesh; if (mesh == null) continue;
			Vector3[] vertices = mesh.vertices; BoneWeight[] influences = mesh.boneWeights;
			Matrix4x4[] bind = mesh.bindposes; Transform[] bones = renderer.bones;
			// Triangle indices are deduplicated, so each used vertex counts once and unreferenced
			// vertices are skipped.
			foreach (int index in new System.Collections.Generic.HashSet<int>(mesh.triangles))
			{
				Vector3 world = Vector3.zero; Transform dominant = null; float bestWeight = -1;
				// Skin each vertex through its bone weights when every vertex has them; otherwise use the renderer's transform.
				if (influences.Length == vertices.Length && bones.Length > 0)
				{
					System.Action<int, float> accumulate = (bone, weight) =>
					{
						// Zero weights and missing or out-of-range bones contribute nothing; the
						// heaviest bone becomes the vertex's dominant bone.
						if (weight > 0 && bone < bones.Length && bones[bone] != null)
						{
							world += bones[bone].TransformPoint(bind[bone].MultiplyPoint3x4(vertices[index])) * weight;
							if (weight > bestWeight) { bestWeight = weight; dominant = bones[bone]; }
						}
					};
					BoneWeight b = influences[index];
					accumulate(b.boneIndex0, b.weight0); accumulate(b.boneIndex1, b.weight1);
					accumulate(b.boneIndex2, b.weight2); accumulate(b.boneIndex3, b.weight3);
				}
				else world = renderer.transform.TransformPoint(vertices[index]);
				Vector3 local = weapon.transform.InverseTransformPoint(world);
				frontZ = Mathf.Max(frontZ, local.z); front.Add((local, dominant));
			}
		}
		Transform representativeBone = null;
		foreach (var point in front)
		{
			// Points within .012 of the largest z are averaged: with frontZ .30, points at z .288
			// or more count, and the result's z is then set to .305. With no points the muzzle is
			// (0, 0, .25).
			if (point.Position.z < frontZ - .012f) continue;
			sum += point.Position; count++;
			if (representativeBone == null && point.Dominant != null) representativeBone = point.Dominant;
		}
		Vector3 origin = count > 0 ? sum / count : new Vector3(0, 0, .25f); if (count > 0) origin.z = frontZ + .005f;
		bool skinned = weapon.GetComponentInChildren<Re4Rig>() != null;
		if (muzzles.Count > 64) foreach (GameObject stale in new System.Collections.Generic.List<GameObject>(muzzles.Keys)) if (stale == null) muzzles.Remove(stale);
		// Only a weapon carrying a Re4Rig with a dominant bone found is cached relative to that
		// bone; the point measured now is still returned.
		if (skinned && representativeBone != null)
			{ Vector3 measured = weapon.transform.TransformPoint(origin);
				muzzles[weapon] = new CachedMuzzle(representativeBone, representativeBone.InverseTransformPoint(measured)); }
		else muzzles[weapon] = new CachedMuzzle(null, origin);
		return origin;
	}

	// Finds the nearest solid world hit, then any closer enemy, target, grabbable prop or solid world collider,
	// ignoring players; reports whether anything was hit.
	private static bool Trace(Vector3 origin, Vector3 direction, float distance, out Vector3 point)
	{
		// Pass one: the nearest solid world-mask hit; a player hit leaves the limit at the full
		// distance.
		point = origin + direction * distance; float limit = distance; bool hit = false;
		if (Physics.Raycast(origin, direction, out RaycastHit world, distance, Controller.WorldMask, QueryTriggerInteraction.Ignore)
			&& world.collider.GetComponentInParent<PlayerControllerB>() == null) { limit = world.distance; point = world.point; hit = true; }

		// Pass two sees every layer and triggers up to that limit. Results come unordered, so each
		// accepted hit shrinks the limit and only nearer ones replace it.
		int count = Physics.RaycastNonAlloc(origin, direction, hits, limit, ~0, QueryTriggerInteraction.Collide);
		for (int i = 0; i < count; i++)
		{
			RaycastHit candidate = hits[i]; Collider collider = candidate.collider;
			if (collider == null || candidate.distance >= limit) continue;
			if (collider.GetComponentInParent<PlayerControllerB>() != null) continue;
			bool interactable = collider.GetComponentInParent<EnemyAI>() != null
				|| collider.GetComponentInParent<Re4HangingTreasureTarget>() != null
				|| collider.GetComponentInParent<Re4CrateTarget>() != null
				|| collider.GetComponentInParent<Re4PickupTarget>() != null
				|| (collider.CompareTag("PhysicsProp")
					&& collider.GetComponentInParent<GrabbableObject>() is GrabbableObject grabbable
					&& grabbable.grabbable && !grabbable.isHeld);
			// Enemies, targets and free grabbable props stop the laser even as triggers or off the
			// world mask; anything else must be solid and on it.
			if (!interactable && (collider.isTrigger || ((1 << collider.gameObject.layer) & Controller.WorldMask) == 0)) continue;
			limit = candidate.distance; point = candidate.point; hit = true;
		}
		// Medallions can stop the laser as well.
		Vector3 medallion = Medallions.Aim(origin, direction, limit, point);
		// The medallion point wins only when strictly closer than the current limit.
		if (Vector3.SqrMagnitude(medallion - origin) < limit * limit) { point = medallion; hit = true; }
		return hit;
	}

	/// <summary>
	/// With no hit, the point is the far end of the range along the camera's forward axis.
	/// </summary>
	public static Vector3 Target(Camera camera, float range)
	{
		Trace(camera.transform.position, camera.transform.forward, range, out Vector3 point);
		return point;
	}

	public void Tick(Controller controller, GameObject weapon)
	{
		PlayerControllerB player = Controller.Player;
		// Shown only while the player is ready, armed and aiming, with no scope view or input
		// overlay, outside a reload and with a valid weapon index; knife and kick actions also
		// hide it.
		bool show = player != null && controller.Ready && controller.Armed && controller.Aiming && !ScopeView.Active && !controller.InputOverlay
			&& Time.time >= controller.ReloadUntil && weapon != null && weapon.activeInHierarchy && controller.State.Weapon >= 0 && controller.State.Weapon < WeaponSpec.All.Length;
		if (show && player != null) { ActorPose pose=Presentation.Get(player.actualClientId); show=!(pose.Acting&&pose.Action is "knife" or "kick"); }
		// Hide the laser while the weapon's fire animation plays.
		if (show) { ActorPose pose=Presentation.Get(player.actualClientId); WeaponSpec spec=WeaponSpec.All[controller.State.Weapon];
			// Clip frames are converted at 30 per second, so a 15-frame fire clip hides the laser
			// for .5 s after a shot; the wep28 bank uses the Interval instead.
			float duration = spec.AnimationBank == "wep28" ? spec.Interval : OriginalMotion.Clip(spec.AnimationBank + "_fire").MaxFrame / 30f;
			if (Time.time - pose.ShotAt < duration) show=false; }
		if (!show)
		{
			if (root != null) root.SetActive(false);
			return;
		}
		if (root == null) Create();
		root.SetActive(true);
		float range = WeaponSpec.All[controller.State.Weapon].Range;
		Camera camera = player.gameplayCamera;
		// Aiming the beam at the camera's hit point makes it meet what the crosshair covers, even
		// though the muzzle sits off the camera axis.
		Trace(camera.transform.position, camera.transform.forward, range, out Vector3 crosshair);
		Vector3 origin = weapon.transform.TransformPoint(MuzzleLocal(weapon));
		Vector3 delta = crosshair - origin;
		// Below .01 there is no usable direction to normalize, so the laser is hidden.
		float distance = delta.magnitude; if (distance < .01f) { root.SetActive(false); return; }
		// The extra .015 lets the second cast reach the surface the camera ray found.
		bool hit = Trace(origin, delta / distance, distance + .015f, out Vector3 end);
		beam.SetPosition(0, origin); beam.SetPosition(1, end);
		dot.SetActive(hit);
		// Pulled .005 back toward the muzzle so the quad sits in front of the surface.
		dot.transform.position = end - delta.normalized * .005f;
		// The dot grows with distance so it stays visible, capped at three times its base size.
		float modelScale = 1.3600353f;
		// At distance 0 the factor is .8; it reaches the cap once the distance is 2.2 × 8 ×
		// modelScale, about 23.9.
		float diameter = .07f * modelScale * Mathf.Min(3f, .8f + Vector3.Distance(camera.transform.position, end) / (8f * modelScale));
		dot.transform.localScale = Vector3.one * diameter; dot.transform.rotation = camera.transform.rotation;
	}

	public void Dispose()
	{
		// Clearing the static cache affects every AimLaser and AimAlignment call; the next
		// MuzzleLocal calls rescan meshes.
		if (root != null) Object.Destroy(root);
		if (material != null) Object.Destroy(material);
		if (dotMaterial != null) Object.Destroy(dotMaterial); muzzles.Clear(); }
}
