/*
 * Adds two extra outfits to a character by reading a custom binary model file and fitting its
 * meshes onto the character's existing rig. RegisterOnPrefab runs on the body prefab: it creates
 * one hidden group per outfit, moves the rig's own skinned meshes into a default group, and
 * replaces the skin list with skins that only switch those groups on and off. Apply then runs per
 * CharacterModel: it reads the file once, matches the file's bone names to the rig, measures scale
 * and per-bone offsets, and builds a renderer for each part inside its outfit group. The loaded
 * bones, rest poses, parts, texture cache and set of fitted models are static and shared across
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using GojoSatoruMod.Content;
using R2API;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    internal static class TodoExtraSkins
    {
        private const string ModelFileName = "todo-skins.model";
        private const string TextureDirectoryName = "todo-skins";
        /// <summary>
        /// The order here fixes each outfit's group index, and a part's Outfit value indexes this
        /// array.
        /// </summary>
        private static readonly string[] SkinNames = { "OFFDUTY", "JACKETOFF" };
        /// <summary>
        /// Entry 0 colors the default skin's icon and entry i + 1 colors SkinNames[i]; larger
        /// indices are clamped to the last entry.
        /// </summary>
        private static readonly (Color Primary, Color Secondary)[] SkinIconColors =
        {
            (new Color(0.07f, 0.07f, 0.09f), new Color(0.88f, 0.88f, 0.90f)),
            (new Color(0.43f, 0.59f, 0.42f), new Color(0.18f, 0.23f, 0.27f)),
            (new Color(0.74f, 0.69f, 0.62f), new Color(0.05f, 0.05f, 0.08f))
        };
        /// <summary>
        /// Keyed by texture file name; a cached texture is reused only while its Unity object is
        /// still alive.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textureCache =
            new Dictionary<string, Texture2D>();
        /// <summary>
        /// Instance IDs of models that Apply has already handled, so each model gets its renderers
        /// at most once.
        /// </summary>
        private static readonly HashSet<int> applied = new HashSet<int>();
        /// <summary>
        /// boneNames and rest are parallel arrays filled by Load, and bone indices in part weights
        /// point into both.
        /// </summary>
        private static string[] boneNames;
        private static Matrix4x4[] rest;
        /// <summary>
        /// Stays null until Load first runs; after that it is a list, possibly empty, and Load
        /// never rereads the file.
        /// </summary>
        private static List<Part> parts;

        // The outfits live in their own model file and replace the rig's skin
        // list directly.
        internal static void RegisterOnPrefab(GameObject bodyPrefab)
        {
            try
            {
                // The search includes inactive children, and a missing prefab or controller leaves
                // everything untouched.
                ModelSkinController controller = bodyPrefab
                    ? bodyPrefab.GetComponentInChildren<ModelSkinController>(true) : null;
                if (!controller)
                {
                    return;
                }
                // Without the model file the prefab keeps its existing skins and gains no groups.
                string modelPath = JujutsuAssetPaths.Find("assets", ModelFileName);
                if (!File.Exists(modelPath))
                {
                    Plugin.Log.LogInfo(
                        $"skins: model missing file={ModelFileName} offered=default");
                    return;
                }

                // Apply later looks the outfit groups up by name directly under the
                // CharacterModel's transform.
                Transform root = controller.characterModel
                    ? controller.characterModel.transform : controller.transform;
                GameObject[] groups = new GameObject[SkinNames.Length];
                // Outfit groups start hidden; only a skin's activation list turns one on.
                for (int i = 0; i < groups.Length; i++)
                {
                    groups[i] = MakeGroup(root, "TodoOutfit" + SkinNames[i]);
                    groups[i].SetActive(false);
                }
                // Everything that was on the default outfit now lives in this group,
                // so another outfit can hide it as a whole.
                GameObject defaultGroup = MakeGroup(root, "TodoOutfitDEFAULT");
                defaultGroup.SetActive(true);
                // Renderers already inside an outfit group or the default group are skipped, so a
                // second call does not move anything again; passing true to SetParent keeps each
                // mesh's world placement.
                foreach (SkinnedMeshRenderer renderer in root
                                                         .GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (renderer.gameObject == defaultGroup ||
                        IsInside(renderer.transform, groups) ||
                        renderer.transform.IsChildOf(defaultGroup.transform))
                    {
                        continue;
                    }
                    renderer.transform.SetParent(defaultGroup.transform, true);
                }
                List<GameObject> defaultOwned = new List<GameObject> { defaultGroup };

                // DEFAULT shows no outfit group (-1) and uses icon color 0; outfit i shows group i
                // with color i + 1, so OFFDUTY gets shown 0 and color 1.
                List<SkinDef> skins = new List<SkinDef>
                {
                    BuildSkin("DEFAULT", -1, 0, root.gameObject, groups, defaultOwned)
                };
                for (int i = 0; i < groups.Length; i++)
                {
                    skins.Add(BuildSkin(SkinNames[i], i, i + 1, root.gameObject, groups, defaultOwned));
                }

                // The whole array is replaced, so any skins the controller had before are no
                // longer offered.
                controller.skins = skins.ToArray();
                Plugin.Log.LogInfo($"skins: registered count={skins.Count} body={bodyPrefab.name}");
            }
            catch (Exception ex)
            {
                // Groups made or meshes moved before the failure stay as they are.
                Plugin.Log.LogError($"skins: register failed ex={ex}");
            }
        }

        private static GameObject MakeGroup(Transform root, string name)
        {
            // Transform.Find with a plain name looks only at direct children, so an existing group
            // of that name is reused instead of duplicated.
            Transform existing = root.Find(name);
            GameObject group = existing ? existing.gameObject : new GameObject(name);
            group.layer = root.gameObject.layer;
            // False keeps the local transform, so a new group sits at the root's origin.
            group.transform.SetParent(root, false);
            return group;
        }

        private static bool IsInside(Transform candidate, GameObject[] groups)
        {
            foreach (GameObject group in groups)
            {
                // IsChildOf is also true for the group's own transform.
                if (candidate.IsChildOf(group.transform))
                {
                    return true;
                }
            }
            return false;
        }

        private static SkinDef BuildSkin(
            string skinName,
            int shown,
            int colorIndex,
            GameObject root,
            GameObject[] groups,
            List<GameObject> ownMeshes)
        {
            // shown is the index of the outfit group to turn on, or -1 for none; ownMeshes are
            // shown only when shown is negative.
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinTodo" + skinName;
            skin.nameToken = "CODEX_TODO_SKIN_" + skinName + "_NAME";
            // The clamped copy is what the icon lambda captures.
            int index = Mathf.Clamp(colorIndex, 0, SkinIconColors.Length - 1);
            skin.icon = GojoAssets.LoadIcon(
                "todo-skin-" + skinName.ToLowerInvariant(),
                () => GojoAssets.CreateSkinIcon(
                    "texTodoSkin" + skinName,
                    SkinIconColors[index].Primary,
                    SkinIconColors[index].Secondary));
            skin.rootObject = root;
            skin.baseSkins = Array.Empty<SkinDef>();
            skin.unlockableDef = null;

            SkinDefParams parameters = ScriptableObject.CreateInstance<SkinDefParams>();
            parameters.name = "skinParamsTodo" + skinName;
            // Every replacement list is empty, so the skin's only effect is the object activations
            // below.
            parameters.rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
            parameters.meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
            parameters.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            parameters.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
            List<SkinDefParams.GameObjectActivation> activations =
                new List<SkinDefParams.GameObjectActivation>();
            // For shown = 1 the list becomes group 0 off, group 1 on, and then the default group
            // off.
            for (int i = 0; i < groups.Length; i++)
            {
                activations.Add(new SkinDefParams.GameObjectActivation
                {
                    gameObject = groups[i],
                    shouldActivate = i == shown
                });
            }
            foreach (GameObject own in ownMeshes)
            {
                // Only the default outfit shows the rig's own meshes, so an outfit
                // never overlaps them.
                activations.Add(new SkinDefParams.GameObjectActivation
                {
                    gameObject = own,
                    shouldActivate = shown < 0
                });
            }
            parameters.gameObjectActivations = activations.ToArray();
            skin.skinDefParams = parameters;
            // Bake is called only after skinDefParams is assigned, so it works from the final
            // activation list.
            skin.Bake();
            return skin;
        }

        internal static void Apply(CharacterModel characterModel)
        {
            try
            {
                if (!characterModel)
                {
                    return;
                }
                // Groups are missing unless RegisterOnPrefab has already run on this model's
                // prefab, and then nothing is built.
                GameObject[] groups = FindGroups(characterModel);
                if (groups == null)
                {
                    return;
                }
                if (!Load())
                {
                    return;
                }
                // The ID is recorded before the template and bone checks below, so a model skipped
                // by them is not tried again.
                if (!applied.Add(characterModel.GetInstanceID()))
                {
                    return;
                }

                // Fit the imported mesh onto the model's rig instead of the armature
                // it shipped with.
                SkinnedMeshRenderer template = FindTemplate(characterModel);
                if (!template)
                {
                    Plugin.Log.LogWarning("skins: no template renderer on rig, skipped");
                    return;
                }
                Transform[] bones = ResolveBones(characterModel, out int found);
                Plugin.Log.LogInfo($"skins: bones resolved found={found} total={boneNames.Length}");
                // Integer division sets the bar at half the file's bones, rounded down: 53 bones
                // need 26 matches.
                if (found < boneNames.Length / 2)
                {
                    Plugin.Log.LogWarning("skins: too few bones resolved, skipped");
                    return;
                }
                MeasureAgainstRig(bones, characterModel.transform, out Matrix4x4[] bindPoses,
                    out Vector3[] offsets, out float scale);

                int built = 0;
                foreach (Part part in parts)
                {
                    // Load keeps only parts inside this range, so this check matters only if the
                    // group count differs.
                    if (part.Outfit < 0 || part.Outfit >= groups.Length)
                    {
                        continue;
                    }
                    BuildRenderer(part, bones, bindPoses, offsets, scale, template, groups[part.Outfit].transform);
                    built++;
                }
                Plugin.Log.LogInfo($"skins: built renderers={built} model={characterModel.name}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"skins: apply failed ex={ex}");
            }
        }

        private static SkinnedMeshRenderer FindTemplate(CharacterModel characterModel)
        {
            // Picks the renderer with the most vertices that has both a mesh and a material; on a
            // tie the first one found stays.
            SkinnedMeshRenderer best = null;
            foreach (SkinnedMeshRenderer renderer in characterModel
                .GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!renderer.sharedMesh || renderer.sharedMaterial == null)
                {
                    continue;
                }
                if (best == null || renderer.sharedMesh.vertexCount > best.sharedMesh.vertexCount)
                {
                    best = renderer;
                }
            }
            return best;
        }

        private static GameObject[] FindGroups(CharacterModel characterModel)
        {
            GameObject[] groups = new GameObject[SkinNames.Length];
            for (int i = 0; i < groups.Length; i++)
            {
                // Every outfit group must be a direct child of the model, or null tells Apply to
                // stop.
                Transform found = characterModel.transform.Find("TodoOutfit" + SkinNames[i]);
                if (!found)
                {
                    return null;
                }
                groups[i] = found.gameObject;
            }
            return groups;
        }

        private static Transform[] ResolveBones(CharacterModel characterModel, out int found)
        {
            Dictionary<string, Transform> byName =
                new Dictionary<string, Transform>(StringComparer.Ordinal);
            // For duplicate names the first transform in hierarchy order wins.
            foreach (Transform transform in characterModel.GetComponentsInChildren<Transform>(true))
            {
                if (!byName.ContainsKey(transform.name))
                {
                    byName[transform.name] = transform;
                }
            }
            found = 0;
            Transform[] result = new Transform[boneNames.Length];
            for (int i = 0; i < boneNames.Length; i++)
            {
                // An exact name match is tried first; otherwise the first rig name that ends with
                // the file's bone name is taken, so "mixamorig:Hips" would match
                // "Armature_mixamorig:Hips".
                if (byName.TryGetValue(boneNames[i], out Transform exact))
                {
                    result[i] = exact;
                    found++;
                    continue;
                }
                foreach (KeyValuePair<string, Transform> candidate in byName)
                {
                    if (candidate.Key.EndsWith(boneNames[i], StringComparison.Ordinal))
                    {
                        result[i] = candidate.Value;
                        found++;
                        break;
                    }
                }
                if (!result[i])
                {
                    // An unmatched bone falls back to the model transform and is not counted, so
                    // vertices weighted to it follow the model root.
                    result[i] = characterModel.transform;
                }
            }
            return result;
        }

        // Turns Blender's Z-up values into Unity's Y-up before anything else is
        // measured.
        private static Vector3 ToRigSpace(Vector3 stored)
        {
            // This is a rotation, so distances are kept: (1, 2, 3) becomes (1, 3, -2).
            return new Vector3(stored.x, stored.z, -stored.y);
        }

        private static float MeasureScale(Transform[] bones, Matrix4x4 toRoot)
        {
            // Scale is the hips-to-head distance on the rig, in model space, divided by the same
            // distance between the file's rest poses; for example 0.6 / 1.2 gives 0.5.
            int hips = Array.IndexOf(boneNames, "mixamorig:Hips");
            int head = Array.IndexOf(boneNames, "mixamorig:Head");
            if (hips < 0 || head < 0 || !bones[hips] || !bones[head])
            {
                return 1f;
            }
            float modelHeight = Vector3.Distance(toRoot.MultiplyPoint3x4(bones[hips].position),
                toRoot.MultiplyPoint3x4(bones[head].position));
            // The rest positions are used without ToRigSpace, which changes no distances because
            // that conversion is a rotation.
            float importedHeight = Vector3.Distance(rest[hips].GetColumn(3), rest[head].GetColumn(3));
            // A near-zero imported height falls back to a scale of 1.
            return importedHeight > 0.0001f ? modelHeight / importedHeight : 1f;
        }

        // Each bone binds to its own rig bone's pose, expressed in model space.
        // Weights blend the per-bone offsets, so the remaining mismatches stay
        // local instead of wandering far from the body.
        private static void MeasureAgainstRig(Transform[] bones, Transform root, out Matrix4x4[] bindPoses,
            out Vector3[] offsets, out float scale)
        {
            bindPoses = new Matrix4x4[bones.Length];
            offsets = new Vector3[bones.Length];
            Matrix4x4 toRoot = root.worldToLocalMatrix;
            scale = MeasureScale(bones, toRoot);
            // The worst shift and bone are tracked only for the log line below.
            float worstShift = 0f;
            int worstBone = -1;
            for (int i = 0; i < bones.Length; i++)
            {
                Matrix4x4 toModel = bones[i]
                    ? toRoot * bones[i].localToWorldMatrix : Matrix4x4.identity;
                // The bind pose is the inverse of the bone's current model-space matrix, so
                // vertices placed in model space stay put at the rig's present pose.
                bindPoses[i] = toModel.inverse;
                // The offset is the rig bone's position minus the scaled file rest position: a rig
                // bone at (0, 1, 0) with a file rest at (0, 0, 0.9) and scale 1 gives (0, 0.1, 0).
                offsets[i] = (Vector3)toModel.GetColumn(3) - ToRigSpace(rest[i].GetColumn(3)) * scale;
                if (offsets[i].magnitude > worstShift)
                {
                    worstShift = offsets[i].magnitude;
                    worstBone = i;
                }
            }

            // Everything from here on only feeds the diagnostic log and does not change the fit.
            Transform holder = root.parent ? root.parent : root;
            int hips = Array.IndexOf(boneNames, "mixamorig:Hips");
            Transform importedHips = hips >= 0 ? bones[hips] : null;
            Transform imported = importedHips ? ImportedRoot(importedHips, root) : null;
            Plugin.Log.LogInfo(
                $"skins: fit scale={scale:0.000} worstShiftCm={worstShift * 100f:0.0} " +
                $"worstBone={(worstBone >= 0 ? boneNames[worstBone] : "none")} " +
                $"worstShift={Describe(worstBone >= 0 ? offsets[worstBone] : Vector3.zero)} " +
                $"holder={holder.name} model={Describe(root.localPosition)} " +
                $"modelYaw={root.localEulerAngles.y.ToString("0.0", CultureInfo.InvariantCulture)} " +
                $"modelScale={Describe(root.localScale)} " +
                $"imported={(imported ? Describe(imported.localPosition) : "none")} " +
                $"importedScale={(imported ? Describe(imported.localScale) : "none")} " +
                $"hipsX={(importedHips ? holder.InverseTransformPoint(importedHips.position)
                    .x.ToString("0.000", CultureInfo.InvariantCulture) : "none")}");
        }

        private static Transform ImportedRoot(Transform bone, Transform model)
        {
            // Walks up to the ancestor that is a direct child of the model, such as an armature
            // holding the hips; returns null if the model is not an ancestor.
            Transform current = bone;
            while (current.parent && current.parent != model)
            {
                current = current.parent;
            }
            return current.parent == model ? current : null;
        }

        private static string Describe(Vector3 value)
        {
            // The invariant culture keeps the decimal separator as a dot whatever the system
            // locale.
            return value.x.ToString("0.000", CultureInfo.InvariantCulture) + "/" +
                value.y.ToString("0.000", CultureInfo.InvariantCulture) + "/" +
                value.z.ToString("0.000", CultureInfo.InvariantCulture);
        }

        private static void BuildRenderer(Part part, Transform[] bones, Matrix4x4[] bindPoses,
            Vector3[] offsets, float scale,
            SkinnedMeshRenderer template, Transform parent)
        {
            int vertexCount = part.Vertices.Length;
            // UInt16 indices can only address up to 65535 vertices, so larger parts switch to
            // 32-bit indices.
            Mesh mesh = new Mesh
            {
                name = "meshTodo_" + part.Name,
                indexFormat = vertexCount > 65000
                    ? UnityEngine.Rendering.IndexFormat.UInt32
                    : UnityEngine.Rendering.IndexFormat.UInt16
            };

            Vector3[] vertices = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                BoneWeight weight = part.Weights[i];
                // Each vertex is moved by the weighted average of its bones' offsets: weights 0.75
                // and 0.25 on offsets of 0.1 and 0.2 in y give 0.125 in y.
                Vector3 correction = offsets[weight.boneIndex0] * weight.weight0
                                   + offsets[weight.boneIndex1] * weight.weight1
                                   + offsets[weight.boneIndex2] * weight.weight2
                                   + offsets[weight.boneIndex3] * weight.weight3;
                float total = weight.weight0 + weight.weight1 + weight.weight2 + weight.weight3;
                // Scaling the vertex before adding the correction matches how the offsets were
                // measured; with zero total weight no correction is applied.
                vertices[i] = ToRigSpace(part.Vertices[i]) * scale +
                              (total > 0.0001f ? correction / total : Vector3.zero);
                // Normals are only rotated; scale and offsets do not apply to directions.
                normals[i] = ToRigSpace(part.Normals[i]);
            }

            // Vertices are set before triangles because Unity rejects triangle indices beyond the
            // current vertex count.
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = part.Uvs;
            mesh.boneWeights = part.Weights;
            // There is one bind pose per entry in bones, matching the renderer's bones array
            // assigned below.
            mesh.bindposes = bindPoses;
            mesh.triangles = part.Triangles;
            mesh.RecalculateBounds();

            GameObject child = new GameObject(part.Name)
            {
                layer = parent.gameObject.layer
            };
            child.transform.SetParent(parent, false);
            SkinnedMeshRenderer renderer = child.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.bones = bones;
            // The first file bone is the root bone when it exists, otherwise the outfit group.
            renderer.rootBone = bones.Length > 0 && bones[0] ? bones[0] : parent;
            renderer.sharedMaterial = BuildMaterial(template, part);
            renderer.quality = SkinQuality.Bone4;
            // Bounds are updated every frame, even off screen, because the recalculated bounds
            // come from the bind pose and not from the animated rig.
            renderer.updateWhenOffscreen = true;
        }

        // Every part works from a fresh copy of the body material with its own
        // albedo, so setting one never repaints the others.
        private static Material BuildMaterial(SkinnedMeshRenderer template, Part part)
        {
            Material material = UnityEngine.Object.Instantiate(template.sharedMaterial);
            material.name = "matTodoSkin_" + part.Name;
            Texture2D albedo = LoadTexture(part.Texture);
            // Each property is set only if the copied shader has it, so a different body shader
            // does not throw here.
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", albedo);
            }
            if (material.HasProperty("_Color"))
            {
                // White color keeps the albedo texture untinted.
                material.SetColor("_Color", Color.white);
            }
            // Cutout needs both the part's flag and a shader that has the property.
            if (part.IsCutout && material.HasProperty("_EnableCutout"))
            {
                material.SetFloat("_EnableCutout", 1f);
                material.EnableKeyword("CUTOUT");
            }
            return material;
        }

        private static Texture2D LoadTexture(string textureName)
        {
            if (string.IsNullOrEmpty(textureName))
            {
                // An empty name, a missing file or a failed decode all give Unity's white texture,
                // and none of these are cached, so later calls try again.
                return Texture2D.whiteTexture;
            }
            if (textureCache.TryGetValue(textureName, out Texture2D cached) && cached)
            {
                return cached;
            }
            string path = JujutsuAssetPaths.Find("assets", TextureDirectoryName, textureName);
            bool found = File.Exists(path);
            // The lookup is recorded whether or not the file exists, but only on cache misses.
            TextureAudit.Record(TextureDirectoryName, textureName, found);
            if (!found)
            {
                Plugin.Log.LogWarning("texture: not found path=" + path);
                return Texture2D.whiteTexture;
            }
            Texture2D decoded = JujutsuTextures.Load(
                path, "texTodoSkin_" + Path.GetFileNameWithoutExtension(textureName),
                TextureWrapMode.Clamp, false, null);
            if (!decoded)
            {
                Plugin.Log.LogWarning("texture: decode failed path=" + path);
                return Texture2D.whiteTexture;
            }
            textureCache[textureName] = decoded;
            return decoded;
        }

        private static bool Load()
        {
            // After the first call the cached result is returned; a missing file leaves an empty
            // list, so later calls keep returning false without reading again.
            if (parts != null)
            {
                return parts.Count > 0;
            }
            parts = new List<Part>();
            string path = JujutsuAssetPaths.Find("assets", ModelFileName);
            if (!File.Exists(path))
            {
                Plugin.Log.LogInfo($"skins: model missing file={ModelFileName}");
                return false;
            }
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                string magic = new string(reader.ReadChars(8));
                // A bad header or version throws, and Apply's catch logs it.
                if (magic != "SUKNMDL1")
                {
                    throw new InvalidDataException("Todo skin model header is invalid.");
                }
                int version = reader.ReadInt32();
                if (version != 2)
                {
                    throw new InvalidDataException($"Unsupported Todo skin model version {version}.");
                }

                // The bone rests are stored as parent-relative transforms and are
                // accumulated below into model-space matrices.
                int boneCount = reader.ReadInt32();
                boneNames = new string[boneCount];
                int[] parents = new int[boneCount];
                Matrix4x4[] localMatrices = new Matrix4x4[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    boneNames[i] = reader.ReadString();
                    parents[i] = reader.ReadInt32();
                    Vector3 position = ReadVector3(reader);
                    Quaternion rotation = ReadQuaternion(reader);
                    Vector3 scale = ReadVector3(reader);
                    localMatrices[i] = Matrix4x4.TRS(position, rotation, scale);
                }
                rest = new Matrix4x4[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    // Each rest pose is its parent's rest pose times its local matrix, which
                    // requires every parent to come before its children; parents -1, 0, 1 give
                    // rest[2] = local0 * local1 * local2.
                    rest[i] = parents[i] < 0 ? localMatrices[i] : rest[parents[i]] * localMatrices[i];
                }

                // Each part stores its name, outfit index, an unused string, texture name, cutout
                // flag, vertex count, then per vertex a position, a normal, a UV, four bone
                // indices and four weights, and finally the triangle indices.
                int partCount = reader.ReadInt32();
                for (int p = 0; p < partCount; p++)
                {
                    Part part = new Part
                    {
                        Name = reader.ReadString(),
                        Outfit = reader.ReadInt32()
                    };
                    // This string is not used, so it is read and set aside.
                    reader.ReadString();
                    part.Texture = reader.ReadString();
                    part.IsCutout = reader.ReadBoolean();
                    int vertexCount = reader.ReadInt32();
                    part.Vertices = new Vector3[vertexCount];
                    part.Normals = new Vector3[vertexCount];
                    part.Uvs = new Vector2[vertexCount];
                    part.Weights = new BoneWeight[vertexCount];
                    for (int v = 0; v < vertexCount; v++)
                    {
                        part.Vertices[v] = ReadVector3(reader);
                        part.Normals[v] = ReadVector3(reader);
                        part.Uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        part.Weights[v] = new BoneWeight
                        {
                            boneIndex0 = reader.ReadInt32(),
                            boneIndex1 = reader.ReadInt32(),
                            boneIndex2 = reader.ReadInt32(),
                            boneIndex3 = reader.ReadInt32(),
                            weight0 = reader.ReadSingle(),
                            weight1 = reader.ReadSingle(),
                            weight2 = reader.ReadSingle(),
                            weight3 = reader.ReadSingle()
                        };
                    }
                    int indexCount = reader.ReadInt32();
                    part.Triangles = new int[indexCount];
                    for (int i = 0; i < indexCount; i++)
                    {
                        part.Triangles[i] = reader.ReadInt32();
                    }
                    // Parts with an out-of-range outfit are still read in full to keep the stream
                    // position, then dropped.
                    if (part.Outfit >= 0 && part.Outfit < SkinNames.Length)
                    {
                        parts.Add(part);
                    }
                }
                Plugin.Log.LogInfo($"skins: loaded parts={parts.Count} bones={boneCount}");
                return parts.Count > 0;
            }
        }

        private static Vector3 ReadVector3(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        private static Quaternion ReadQuaternion(BinaryReader reader)
        {
            // Values are read in x, y, z, w order, matching the Quaternion constructor.
            return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
                reader.ReadSingle());
        }

        /// <summary>
        /// One mesh piece of an outfit; Vertices, Normals, Uvs and Weights all hold one entry per
        /// vertex, and Triangles holds three vertex indices per triangle.
        /// </summary>
        private sealed class Part
        {
            internal string Name;
            internal int Outfit;
            internal string Texture;
            internal bool IsCutout;
            internal Vector3[] Vertices;
            internal Vector3[] Normals;
            internal Vector2[] Uvs;
            internal BoneWeight[] Weights;
            internal int[] Triangles;
        }
    }
}
