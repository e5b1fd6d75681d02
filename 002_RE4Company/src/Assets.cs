/*
 * Loads and caches the mod's models, textures, materials and sounds from files under
 * Plugin.AssetPath and assembles them into ready-to-use game objects. Model parses a binary
 * skinned mesh plus a JSON sidecar and keeps an inactive template per name, so every later call
 * only clones it. Texture and Material feed Model's per-submesh materials, and Attach, Character,
 * Weapon, Knife and Pickup build on Model to bind, scale and place the clones. Sound decodes WAV
 * files into cached clips, which Play routes either to one shared 2D source or to short-lived 3D
 * sources. The static dictionaries and sets are shared by all callers, and the error sets make
 * each failure log only once per name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace RE4Company
{
    public static class Assets
    {
        /// <summary>
        /// Shared 2D source for local cues, created lazily by the first local Play call and
        /// recreated if it has been destroyed.
        /// </summary>
        static AudioSource localAudio;
        /// <summary>
        /// Uniform scale applied to every pickup root after it has been sized from its catalog
        /// height.
        /// </summary>
        public const float PickupScale = 1.3600353f;
        /// <summary>
        /// Multiplier applied to every Play volume before it reaches a source.
        /// </summary>
        public const float SfxGain = 0.5f;

        /// <summary>
        /// Decoded clips keyed by "bank_NNN"; only successful decodes are stored, so a failing file
        /// is read again on each request.
        /// </summary>
        static readonly Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();
        static readonly Dictionary<string, Mesh> attachedMeshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Clip names whose playback already failed, so each failure is logged once.
        /// </summary>
        static readonly HashSet<string> audioErrors = new HashSet<string>();
        /// <summary>
        /// Clip names already logged as played locally, limiting that log line to one per clip.
        /// </summary>
        static readonly HashSet<string> reportedClips = new HashSet<string>();
        /// <summary>
        /// Attachment names that already failed to bind, so the warning appears once per name.
        /// </summary>
        static readonly HashSet<string> attachmentErrors = new HashSet<string>();
        /// <summary>
        /// Keyed by shared mesh, so every clone of one model template reuses one measurement.
        /// </summary>
        static readonly Dictionary<Mesh, Bounds> pickupBoundsCache = new Dictionary<Mesh, Bounds>();
        static readonly Dictionary<Texture2D, bool> textureVisibleCache = new Dictionary<Texture2D, bool>();

        /// <summary>Creates a double-sided material, using HDRP/Lit where available.</summary>
        public static Material Material(Color color, Texture2D texture = null, bool cutout = false)
        {
            // Falls back along the chain when a shader is not found; the property checks below let
            // the same code work for whichever shader was chosen.
            Shader shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Unlit/Texture");
            var material = new Material(shader) { color = color };
            // Alpha-test threshold, written only when the shader has an alpha-cutoff toggle.
            float cutoff = 0.3f;
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.22f);
            // Culling is switched off so both faces of each triangle render.
            if (material.HasProperty("_DoubleSidedEnable")) material.SetFloat("_DoubleSidedEnable", 1);
            if (material.HasProperty("_DoubleSidedNormalMode")) material.SetFloat("_DoubleSidedNormalMode", 1);
            if (material.HasProperty("_OpaqueCullMode")) material.SetFloat("_OpaqueCullMode", 0); // Off
            if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", 0); // Off (transparent pass)
            if (material.HasProperty("_CullModeForward")) material.SetFloat("_CullModeForward", 0); // Off
            if (texture != null)
            {
                material.mainTexture = texture;
                if (material.HasProperty("_BaseColorMap")) material.SetTexture("_BaseColorMap", texture);
            }
            if (material.HasProperty("_AlphaCutoffEnable"))
            {
                // The cutoff value is always written, but only takes effect when cutout is true.
                material.SetFloat("_AlphaCutoffEnable", cutout ? 1 : 0);
                material.SetFloat("_AlphaCutoff", cutoff);
            }
            if (shader.name.StartsWith("HDRP/"))
            {
                // Lets HDRP derive its keywords and passes from the float properties set above;
                // non-HDRP shaders instead get the alpha-test keyword and queue by hand.
                HDMaterial.ValidateMaterial(material);
            }
            else if (cutout)
            {
                material.EnableKeyword("_ALPHATEST_ON");
                material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
            }
            // Materials outlive scene loads because cached templates and textures refer to them.
            Object.DontDestroyOnLoad(material);
            return material;
        }

        public static Texture2D Texture(string reference, string opacity = "")
        {
            // The key pairs diffuse and mask, so one diffuse with two different masks yields two
            // separate textures.
            string cacheKey = reference + "|" + opacity;
            Texture2D cached;
            if (textures.TryGetValue(cacheKey, out cached) && cached != null) return cached;
            string path = Path.Combine(Plugin.AssetPath, "textures", reference + ".png");
            // A missing diffuse is an error here, unlike a missing model, which gets a
            // placeholder.
            if (!File.Exists(path)) throw new FileNotFoundException("Original diffuse texture missing: " + reference);
            // The 2x2 size is replaced by LoadImage with the real image size; mipmaps are enabled
            // for trilinear filtering.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            ImageConversion.LoadImage(texture, File.ReadAllBytes(path));
            if (opacity.Length > 0)
            {
                // The mask loads through this same method with no mask of its own, so it is cached
                // under "name|" and reused by every texture that shares it.
                Texture2D mask = Texture(opacity);
                if (mask.width != texture.width || mask.height != texture.height)
                    throw new InvalidDataException("Opacity mask dimensions differ: " + reference);
                Color32[] pixels = texture.GetPixels32();
                Color32[] coverage = mask.GetPixels32();
                // Only the mask's alpha is copied; the diffuse keeps its own RGB. The two must
                // have the same size, e.g. 512x512 each, or the previous line throws.
                for (int i = 0; i < pixels.Length; i++) pixels[i].a = coverage[i].a;
                texture.SetPixels32(pixels);
                // Keeps pixels readable so TextureHasVisiblePixels can read them later.
                texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            }
            texture.name = "RE4 " + reference;
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            Object.DontDestroyOnLoad(texture);
            textures[cacheKey] = texture;
            return texture;
        }

        /// <summary>
        /// Builds the first catalogued playable character.
        /// </summary>
        public static GameObject Leon() => Character(PlayableCharacters.All[0]);

        public static GameObject Weapon(int index)
        {
            // An add-on weapon with a held-model factory is tried first; any failure is reported
            // and the built-in model for the same index is built instead.
            var addon = WeaponSpec.All[index].Addon;
            if (addon?.CreateHeldModel != null)
            {
                try
                {
                    // Created outside the inner try so the catch below can destroy a partly built
                    // weapon before rethrowing to the outer report.
                    var weapon = new GameObject("Add-on weapon " + addon.Id);
                    try
                    {
                        var heldModel = AddonContent.Model(addon.CreateHeldModel, addon.Id);
                        heldModel.transform.SetParent(weapon.transform, false);
                        AddonContent.Transform(heldModel.transform, addon.HeldTransform);
                        weapon.AddComponent<AddonWeaponMuzzle>().Marker =
                            AddonContent.Anchor(heldModel, addon.MuzzlePath);
                        return weapon;
                    }
                    catch
                    {
                        Object.Destroy(weapon);
                        throw;
                    }
                }
                catch (System.Exception exception) { ResidentEvil.API.GameApi.Report(addon.Id, exception); }
            }
            string model = WeaponSpec.All[index].Model;
            var root = new GameObject("RE4 " + model);
            GameObject part = Model(model);
            part.transform.SetParent(root.transform, false);
            var rule = HeldWeaponRules.For(index);
            // First aims the model's forward along down, with its up along right, then applies the
            // rule's yaw about the vertical axis.
            part.transform.localRotation = Quaternion.Euler(0, rule.Yaw, 0) * Quaternion.LookRotation(Vector3.down, Vector3.right);
            // Weapons whose rule keeps the original mount skip the measured scaling and grip
            // offset below.
            if (HeldWeaponRules.OriginalMount(index)) return root;

            // Each hand-weapon mesh has its own scale and origin. The hand
            // rule supplies a measured target length and the measured grip
            // point. Use the world-space triangle envelope rather than
            // renderer.bounds: a skinned mesh can keep stale bounds while the
            // animator poses its real vertices.
            Mesh mesh = part.GetComponent<SkinnedMeshRenderer>().sharedMesh;
            // Assumes the built-in weapon model has a SkinnedMeshRenderer on its root, as Model
            // creates.
            Vector3[] vertices = mesh.vertices;
            int[] triangles = mesh.triangles;
            bool first = true;
            Bounds bounds = default;
            foreach (int vertexIndex in triangles)
            {
                // Each triangle vertex is moved into root space, so the envelope includes the
                // rotation set above.
                Vector3 point = root.transform.InverseTransformPoint(part.transform.TransformPoint(vertices[vertexIndex]));
                if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
                else bounds.Encapsulate(point);
            }
            // The longest side of the envelope is measured against the rule's target length to get
            // one uniform factor.
            float scale = HeldWeaponRules.Scale(Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)), rule.Length);
            part.transform.localScale = Vector3.one * scale;
            // The grip offset is scaled by the same factor so it stays on the same point of the
            // resized mesh.
            part.transform.localPosition = -new Vector3(rule.Grip.X, rule.Grip.Y, rule.Grip.Z) * scale;
            return root;
        }

        public static GameObject Knife(string kind = "Combat Knife")
        {
            var root = new GameObject("RE4 " + kind);
            // Unknown kinds, or rules without a model, fall back to the "knife" model.
            GameObject knife = Model(KnifeRules.Get(kind)?.Model ?? "knife");
            knife.transform.SetParent(root.transform, false);
            // The knife root preserves the original render scale. Rotating
            // parents 180 degrees only to undo it leaves renderer bounds far
            // behind the visible blade.
            knife.transform.localRotation = Quaternion.identity;
            // Fixed offset used by any kind that MeleeMountRules.Apply does not place itself.
            knife.transform.localPosition = new Vector3(0.704f, -1.50783f, -0.0344f);
            // A true result means the rule fully placed the knife, so wrist alignment is skipped.
            if (MeleeMountRules.Apply(kind, knife.transform)) return root;
            if (kind != "Combat Knife")
            {
                // Other kinds align to bone ID 10 of their own rig when the model has a rig with
                // that bone; otherwise the fixed offset stays.
                var weaponBone = knife.GetComponent<Re4Rig>()?.Bone(10);
                if (weaponBone != null) MeleeMountRules.AlignWrist(knife.transform, weaponBone);
            }
            return root;
        }

        /// <summary>
        /// Scales the root so its measured height equals height and lifts it so the lowest point
        /// rests at the parent's origin.
        /// </summary>
        public static void SizeCharacter(GameObject root, float height)
        {
            var skins = root.GetComponentsInChildren<SkinnedMeshRenderer>();
            // Without skinned meshes, world-space renderer bounds are used and the existing scale
            // is multiplied rather than replaced.
            if (skins.Length == 0)
            {
                var renderers = root.GetComponentsInChildren<Renderer>();
                if (renderers.Length == 0) return;
                var box = renderers[0].bounds;
                foreach (var renderer in renderers.Skip(1)) box.Encapsulate(renderer.bounds);
                // The 0.1 floor keeps a flat or empty envelope from producing a huge factor.
                float factor = height / Mathf.Max(0.1f, box.size.y);
                root.transform.localScale *= factor;
                root.transform.localPosition = Vector3.up * (-box.min.y * factor);
                return;
            }
            // SkinnedMeshRenderer.bounds can stay at bind-pose coordinates.
            // Measure the immutable combined vertex envelope so normal parts
            // (for example Shuko's arms) and over-scaled parts (for example
            // Wesker's knives) receive the same final scale.
            Bounds bind = skins[0].sharedMesh.bounds;
            foreach (var skin in skins) bind.Encapsulate(skin.sharedMesh.bounds);
            // Example: height 1.8 and a bind envelope from y = -0.1 to 0.8 give scale 2 and a lift
            // of 0.2.
            float scale = height / Mathf.Max(0.1f, bind.size.y);
            root.transform.localScale = Vector3.one * scale;
            root.transform.localPosition = Vector3.up * (-bind.min.y * scale);
        }

        public static GameObject Character(PlayableCharacter character)
        {
            var addon = character.Addon;
            if (addon != null)
            {
                // An add-on model is used when its factory succeeds; a missing factory or a thrown
                // exception falls through to the character named by ReferenceKind.
                if (addon.CreateModel != null) try { return AddonContent.Model(addon.CreateModel, addon.Id); }
                catch (System.Exception exception) { ResidentEvil.API.GameApi.Report(addon.Id, exception); }
                return Character(PlayableCharacters.All[character.ReferenceKind]);
            }
            GameObject root = Model(character.Key);
            // Each part is skinned onto the body's bones by Attach, which must run after Model has
            // given the body its rig.
            foreach (string part in character.Parts) Attach(root, part);
            root.name = "Original RE4 " + character.Name;
            // Merchant and every add-on have a different skeleton, mesh and
            // authored animation. Never play motions to a body with different
            // bone IDs: the shared Ada MOT may be vastly longer than Shuko's
            // and produces a finite but enormous GrabInDir pop at a walk start.
            foreach (var rig in root.GetComponentsInChildren<Re4Rig>()) rig.MotionBank = character.Bank;
            return root;
        }

        /// <summary>Merchant uses the same RE4 skeleton layout and attachment mechanism as playables.</summary>
        public static GameObject Merchant()
        {
            // Parts are bound in the listed order; each one shares the body's skeleton through
            // Attach.
            GameObject root = Model("merchant");
            foreach (string part in new[]
                     { "merchant_head", "merchant_cloak_left", "merchant_cloak_right", "merchant_pack", "merchant_goods", "merchant_right_hand", "merchant_left_hand" })
                Attach(root, part);
            return root;
        }

        public static GameObject Jacket()
        {
            return Model("leon_jacket");
        }

        /// <summary>
        /// Binds a separately loaded part to a body's animated bones, using bone IDs to match the
        /// two skeletons.
        /// </summary>
        internal static GameObject Attach(GameObject body, string name)
        {
            GameObject attachment = Model(name);
            attachment.transform.SetParent(body.transform, false);
            var master = body.GetComponent<Re4Rig>();
            var local = attachment.GetComponent<Re4Rig>();
            var skin = attachment.GetComponent<SkinnedMeshRenderer>();
            if (master == null || local == null || skin == null)
            {
                // A catalogued decoration must never introduce a stiff T-pose.
                // If its optional RE4 bone remap is unavailable, keep the
                // already-rendered local mesh and skip only this decoration.
                attachment.SetActive(false);
                if (attachmentErrors.Add(name)) Plugin.Log(
                    "RE4 attachment could not bind to its animated body; keeping the original part: " + name);
                return attachment;
            }
            // Maps each body bone ID to its transform; duplicate IDs in the body make ToDictionary
            // throw.
            var map = master.Ids.Select((id, index) => new { id, index }).ToDictionary(x => x.id, x => master.Bones[x.index]);
            // Every bone the part uses must exist in the body, or the part cannot deform with it.
            if (local.Ids.Any(id => !map.ContainsKey(id)))
                throw new InvalidDataException("Attachment bone not present in body skeleton: " + name);
            Transform[] bones = local.Ids.Select(id => map[id]).ToArray();
            // Reusing one decoded mesh for a second body would overwrite the
            // other body's bind poses. Keep a separate instance per body.
            Mesh mesh;
            // The rebound mesh is built once per attachment name and reused by later calls with
            // that name.
            if (!attachedMeshes.TryGetValue(name, out mesh) || mesh == null)
            {
                mesh = Object.Instantiate(skin.sharedMesh);
                mesh.name = name + " shared body skin";
                Matrix4x4[] original = body.GetComponent<SkinnedMeshRenderer>().sharedMesh.bindposes;
                var indices = master.Ids.Select((id, i) => new { id, i }).ToDictionary(p => p.id, p => p.i);
                // Bind poses come from the body mesh, reordered into the part's own bone order so
                // they match the bones array set below.
                mesh.bindposes = local.Ids.Select(id => original[indices[id]]).ToArray();
                // Kept across scene loads because the cache above reuses it.
                Object.DontDestroyOnLoad(mesh);
                attachedMeshes[name] = mesh;
            }
            skin.sharedMesh = mesh;
            skin.bones = bones;
            skin.rootBone = master.Bones[0];
            // Links the part's rig to the body's rig.
            local.SharedRig = master;
            return attachment;
        }

        /// <summary>
        /// Returns an active clone of the named model, loading and caching an inactive template the
        /// first time.
        /// </summary>
        internal static GameObject Model(string name)
        {
            GameObject template;
            if (models.TryGetValue(name, out template) && template != null)
            {
                GameObject copy = Object.Instantiate(template);
                copy.SetActive(true);
                return copy;
            }
            string meshFile = Path.Combine(Plugin.AssetPath, "models", name + ".r4m");
            // A missing file yields an uncached placeholder cube, so later calls look for the file
            // again.
            if (!File.Exists(meshFile))
            {
                Plugin.Log("Missing original RE4 mesh: " + meshFile);
                return Fallback(name);
            }
            using (var reader = new BinaryReader(File.OpenRead(meshFile)))
            {
                // Checks a four-character header before reading vertex, bone and submesh counts.
                if (new string(reader.ReadChars(4)) != "R4M1") throw new InvalidDataException("Invalid mesh " + name);
                int vertexCount = reader.ReadInt32(), boneCount = reader.ReadInt32(), submeshCount = reader.ReadInt32();
                // Bounds the counts so a bad file fails before large arrays are allocated.
                if (vertexCount < 1 || vertexCount > 1000000 || boneCount < 1 || boneCount > 512 || submeshCount < 1 || submeshCount > 256) throw new InvalidDataException("Invalid mesh sizes");
                // The template stays inactive and survives scene loads; only clones are activated.
                var root = new GameObject(name); root.SetActive(false); Object.DontDestroyOnLoad(root);
                var bones = new Transform[boneCount];
                var ids = new Dictionary<int, int>();
                var parentIds = new int[boneCount];
                var boneIds = new int[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    // Each bone record is its ID, its parent's ID and a position relative to the
                    // root.
                    int id = reader.ReadInt32(); parentIds[i] = reader.ReadInt32(); boneIds[i] = id;
                    var node = new GameObject("bone_" + id); node.transform.SetParent(root.transform, false);
                    node.transform.localPosition = ReadVector(reader);
                    bones[i] = node.transform; ids[id] = i;
                }
                // Parents are linked in a second pass because a parent may appear after its child;
                // unknown or self-referencing parents leave the bone directly under the root.
                for (int i = 0; i < boneCount; i++)
                {
                    int parent;
                    // SetParent with false keeps the stored local position, so each bone's
                    // position becomes relative to its new parent.
                    if (ids.TryGetValue(parentIds[i], out parent) && parent != i) bones[i].SetParent(bones[parent], false);
                }
                var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var uvs = new Vector2[vertexCount]; var weights = new BoneWeight[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    vertices[i] = ReadVector(reader);
                    normals[i] = ReadVector(reader).normalized;
                    uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    // Three bone influences per vertex, given as bone IDs and translated below to
                    // array indices.
                    int bone0 = reader.ReadInt32(), bone1 = reader.ReadInt32(), bone2 = reader.ReadInt32();
                    float w0 = reader.ReadSingle(), w1 = reader.ReadSingle(), w2 = reader.ReadSingle();
                    float total = w0 + w1 + w2;
                    // A vertex with near-zero total weight is bound fully to its first bone.
                    if (total < 0.001f) { w0 = 1; total = 1; }
                    // Weights are normalised to sum to 1, e.g. 2, 1, 1 become 0.5, 0.25, 0.25;
                    // unknown bone IDs fall back to index 0.
                    weights[i] = new BoneWeight { boneIndex0 = ids.TryGetValue(bone0, out int index0) ? index0 : 0, boneIndex1 = ids.TryGetValue(bone1, out int index1) ? index1 : 0, boneIndex2 = ids.TryGetValue(bone2, out int index2) ? index2 : 0, weight0 = w0 / total, weight1 = w1 / total, weight2 = w2 / total };
                }
                var mesh = new Mesh
                {
                    name = "RE4 " + name,
                    indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                    vertices = vertices,
                    normals = normals,
                    uv = uvs,
                    boneWeights = weights,
                    subMeshCount = submeshCount
                };
                // The root is still at the origin, so each bind pose maps root space into that
                // bone's space in the loaded rest pose.
                mesh.bindposes = bones.Select(bone => bone.worldToLocalMatrix * root.transform.localToWorldMatrix).ToArray();
                // A JSON file beside the mesh supplies the texture names and optional opacity
                // masks indexed by each submesh's texture number.
                var info = UiDataJson.Read<ModelInfo>(File.ReadAllText(Path.ChangeExtension(meshFile, "json")), name);
                var materials = new Material[submeshCount];
                for (int s = 0; s < submeshCount; s++)
                {
                    // Each submesh record is a texture number followed by its triangle index count
                    // and the indices themselves.
                    int texture = reader.ReadInt32(); int count = reader.ReadInt32();
                    if (count < 0 || count > 3000000) throw new InvalidDataException("Bad triangle count");
                    var triangles = new int[count]; for (int i = 0; i < count; i++) triangles[i] = reader.ReadInt32();
                    mesh.SetTriangles(triangles, s);
                    Texture2D diffuse = null;
                    if (texture < 0 || texture >= info.textures.Length) throw new InvalidDataException("Invalid texture binding: " + name);
                    // Texture numbers past the end of the mask list have no mask, so their
                    // material is opaque.
                    string opacity = texture < info.opacityMasks.Length ? info.opacityMasks[texture] : "";
                    diffuse = Texture(info.textures[texture], opacity);
                    materials[s] = Material(Color.white, diffuse, opacity.Length > 0);
                }
                mesh.RecalculateBounds();
                // Tangents need the normals, UVs and triangles that are all set by this point.
                mesh.RecalculateTangents();
                Object.DontDestroyOnLoad(mesh);
                var skin = root.AddComponent<SkinnedMeshRenderer>();
                skin.sharedMesh = mesh; skin.sharedMaterials = materials; skin.bones = bones; skin.rootBone = bones[0];
                // Together with the fixed local bounds, keeps the mesh from being culled when the
                // animated pose leaves the bind-pose bounds.
                skin.updateWhenOffscreen = true;
                skin.localBounds = new Bounds(Vector3.up, Vector3.one * 4);
                skin.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
                skin.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
                // A name matches a character if it equals a playable key or starts with the key
                // and an underscore, e.g. key "abc" matches "abc_head".
                bool character = PlayableCharacters.All.Any(playable => name == playable.Key || name.StartsWith(playable.Key + "_"));
                if (ModelRigRules.RequiresRig(name,
                        WeaponSpec.All.Any(w => w.Model == name),
                        character))
                {
                    var motionRig = root.AddComponent<Re4Rig>();
                    motionRig.Bones = bones;
                    motionRig.Ids = boneIds;
                }
                // Cached only after every read has succeeded, so a failing file throws again on
                // the next call.
                models[name] = root;
                GameObject result = Object.Instantiate(root); result.SetActive(true); return result;
            }
        }

        /// <summary>
        /// Reads three consecutive floats as x, y, z.
        /// </summary>
        static Vector3 ReadVector(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        /// <summary>
        /// Small coloured box used when a model file is missing; its collider is removed so it
        /// never blocks movement.
        /// </summary>
        static GameObject Fallback(string name)
        {
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.Destroy(cube.GetComponent<Collider>());
            cube.transform.localScale = new Vector3(0.06f, 0.1f, 0.3f);
            cube.GetComponent<Renderer>().sharedMaterial = Material(new Color(0.25f, 0.22f, 0.17f));
            return cube;
        }

        /// <summary>
        /// Reports whether any pixel has non-zero alpha; a fully transparent texture counts as
        /// invisible.
        /// </summary>
        static bool TextureHasVisiblePixels(Texture2D texture)
        {
            bool cached;
            if (textureVisibleCache.TryGetValue(texture, out cached)) return cached;
            // Cache per texture: pickup outlines are rebuilt on collection,
            // and an 8-bit alpha-mask texture has millions of pixels.
            bool visible = texture.GetPixels32().Any(c => c.a > 0);
            textureVisibleCache[texture] = visible;
            return visible;
        }

        /// <summary>
        /// Measures a mesh from the triangles of its visible submeshes only, so fully transparent
        /// parts do not inflate pickup sizing.
        /// </summary>
        internal static Bounds PickupBounds(SkinnedMeshRenderer skin)
        {
            Mesh mesh = skin.sharedMesh; if (mesh == null) return default(Bounds);
            Bounds cached;
            if (pickupBoundsCache.TryGetValue(mesh, out cached)) return cached;
            Vector3[] vertices = mesh.vertices; Bounds result = default(Bounds); bool first = true;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                // Assumes each submesh has a material; one without a Texture2D counts as visible.
                Texture2D diffuse = skin.sharedMaterials[s].mainTexture as Texture2D;
                if (diffuse != null && !TextureHasVisiblePixels(diffuse)) continue;
                foreach (int index in mesh.GetTriangles(s))
                    if (first) { result = new Bounds(vertices[index], Vector3.zero); first = false; }
                    else result.Encapsulate(vertices[index]);
            }
            // If every submesh was skipped, the mesh's own bounds are used instead.
            Bounds computed = first ? mesh.bounds : result;
            pickupBoundsCache[mesh] = computed;
            return computed;
        }

        /// <summary>
        /// Builds a trigger-collidable pickup whose visual is centred in x and z and rests on the
        /// root's origin.
        /// </summary>
        public static GameObject Pickup(string kind)
        {
            ItemModel item = ItemCatalog.Get(kind);
            var root = new GameObject("RE4 " + kind);
            var visual = Model(item.world);
            visual.transform.SetParent(root.transform, false);
            var meshes = visual.GetComponentsInChildren<SkinnedMeshRenderer>();
            // Models without skinned meshes, such as the fallback cube, are measured from their
            // MeshFilter.
            var bounds = meshes.Length > 0 ? PickupBounds(meshes[0]) : visual.GetComponent<MeshFilter>().sharedMesh.bounds;
            foreach (var mesh in meshes.Skip(1)) bounds.Encapsulate(PickupBounds(mesh));
            // Money stays at its exact original RE4 size. Other catalog items
            // normalise their authored height to their world value.
            float visualScale = item.worldHeight > 0 ? item.worldHeight / Mathf.Max(0.001f, bounds.size.y) : 1;
            visual.transform.localScale = Vector3.one * visualScale;
            // Moves the visual so its centre in x and z sits on the root and its lowest point is
            // at y = 0.
            visual.transform.localPosition = new Vector3(-bounds.center.x * visualScale, -bounds.min.y * visualScale, -bounds.center.z * visualScale);
            var collider = root.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            // The trigger box matches the scaled visual and sits on the ground, half its height
            // above the root.
            collider.center = Vector3.up * bounds.size.y * visualScale * 0.5f;
            collider.size = bounds.size * visualScale;
            // Applied last, so the collider and the visual grow together.
            root.transform.localScale = Vector3.one * PickupScale;
            return root;
        }

        public static AudioClip Sound(string bank, int index)
        {
            // Index is padded to three digits, e.g. bank "gun" with index 7 gives "gun_007".
            string name = string.Format("{0}_{1:000}", bank, index);
            AudioClip clip;
            if (sounds.TryGetValue(name, out clip)) return clip;
            WaveData wave = WaveData.Read(File.ReadAllBytes(Path.Combine(Plugin.AssetPath, "audio", name + ".wav")));
            // Samples are interleaved, so dividing by channel count gives frames, e.g. 88200
            // stereo samples give 44100 frames.
            clip = AudioClip.Create(name, wave.Samples.Length / wave.Channels, wave.Channels, wave.Rate, false);
            // A rejected clip is not cached, so the next request decodes the file again.
            if (!clip.SetData(wave.Samples, 0)) throw new InvalidDataException("Unity rejected PCM sample data");
            sounds[name] = clip;
            return clip;
        }

        /// <summary>
        /// Plays one clip either on the shared 2D source or at a world position, returning false
        /// and logging once per clip name if anything fails.
        /// </summary>
        public static bool Play(string bank, int index, Vector3 position, float volume, bool local = false)
        {
            // Keep RE4's combat and Merchant cues audible over Gran Temta's
            // wind/music. Do not normalise transient weapon audio against RE4's
            // quieter ambience, or movement effort can make a shotgun inaudible.
            volume *= SfxGain;
            // Built here too so the catch block can name the clip when Sound itself throws.
            string clipName = string.Format("{0}_{1:000}", bank, index);
            try
            {
                var clip = Sound(bank, index);
                if (local)
                {
                    // Build the local source on first use rather than in
                    // Plugin.Awake(): early startup/console creation can leave
                    // it muted or otherwise unusable for the rest of the session.
                    if (!localAudio)
                    {
                        var root = new GameObject("RE4 local weapon audio");
                        Object.DontDestroyOnLoad(root);
                        localAudio = root.AddComponent<AudioSource>();
                        localAudio.playOnAwake = false;
                        localAudio.spatialBlend = 0;
                        localAudio.spatialize = false;
                        localAudio.dopplerLevel = 0;
                        // The local weapon cue is the required original HUD
                        // sound. Rank it above incidental ambience/music
                        // sources instead of allowing Unity to prioritise them.
                        localAudio.priority = 32;
                        localAudio.bypassEffects = true;
                        localAudio.bypassListenerEffects = true;
                        localAudio.bypassReverbZones = true;
                    }
                    // Re-enabled, unmuted and reset to full volume on every call, so the per-cue
                    // volume passed to PlayOneShot sets the loudness.
                    localAudio.enabled = true;
                    localAudio.mute = false;
                    localAudio.volume = 1;
                    var itemAudio = Controller.Player?.itemAudio;
                    // Routes through the player's item mixer group when a player exists; otherwise
                    // the source keeps its previous group.
                    if (itemAudio != null) localAudio.outputAudioMixerGroup = itemAudio.outputAudioMixerGroup;
                    localAudio.PlayOneShot(clip, volume);
                    if (reportedClips.Add(clipName)) Plugin.Log(string.Format(
                        "Playing local RE4 audio: {0}, {1} frames at {2} Hz, spatializer disabled.",
                        clipName, clip.samples, clip.frequency));
                    return true;
                }
                // A fresh fully 3D source per cue, heard at full volume within 2 units and fading
                // linearly to silence at 35.
                var source = new GameObject("RE4 sound " + clipName) { transform = { position = position } }.AddComponent<AudioSource>();
                var remoteAudio = Controller.Player?.itemAudio;
                if (remoteAudio != null) source.outputAudioMixerGroup = remoteAudio.outputAudioMixerGroup;
                source.playOnAwake = false;
                source.spatialize = false;
                source.dopplerLevel = 0;
                source.clip = clip;
                source.volume = volume;
                source.spatialBlend = 1;
                source.minDistance = 2;
                source.maxDistance = 35;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.Play();
                // The temporary object is removed 0.2 seconds after the clip ends.
                Object.Destroy(source.gameObject, clip.length + 0.2f);
                return true;
            }
            catch (System.Exception exception)
            {
                if (audioErrors.Add(clipName))
                    Plugin.Log("Audio playback failed: " + clipName + ": " + exception.Message);
                return false;
            }
        }
    }
}
