/*
 * Reads a binary rig file once into bone arrays, meshes and one material, then builds a fresh
 * GameObject tree from that cached data on every Build call. Load is the lazy step. It checks the
 * header, then reads each bone's parent index and parent-relative transform, turns Z-up values
 * Y-up, and derives bind poses by chaining each bone onto its parent. It then reads each mesh
 * part's positions, normals, UVs, four bone weights and triangles. Every built model shares those
 * meshes and that material; only the transforms and renderers are new per call.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace GojoSatoruMod.Content
{
    // A character's own Mixamo rig: the bones and body mesh in assets/<materialPrefix> (SUKNMDL1 v2, the format
    // TodoExtraSkins reads), loaded once and built into each model that needs it.
    internal sealed class MixamoCharacterModel
    {
        private string[] boneNames;
        private int[] parents;
        private Vector3[] bonePositions;
        private Quaternion[] boneRotations;
        private Vector3[] boneScales;
        /// <summary>
        /// parts doubles as the loaded flag: Load returns at once when it is non-null.
        /// </summary>
        private List<(string Name, Mesh Mesh)> parts;
        private Material material;

        internal MixamoCharacterModel(string asset, string materialPrefix, string skinFolder, float scale, string animationFile)
        {
            Asset = asset;
            MaterialPrefix = materialPrefix;
            SkinFolder = skinFolder;
            Scale = scale;
            AnimationFile = animationFile;
        }

        internal string Asset { get; }
        internal string MaterialPrefix { get; }
        internal string SkinFolder { get; }
        internal float Scale { get; }
        internal string AnimationFile { get; }

        // The model object under parent (scaled), its bone transforms and one skinned renderer per part of the file.
        internal GameObject Build(Transform parent)
        {
            // Load throws on a missing file or a failed header check, before any GameObject is
            // created.
            Load();
            var model = new GameObject("mdl" + Asset);
            model.transform.SetParent(parent, false);
            model.transform.localScale = Vector3.one * Scale;
            var bones = new Transform[boneNames.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = new GameObject(boneNames[i]).transform;
                // A negative parent index hangs the bone under the model; otherwise the parent
                // transform must already exist, which holds only because parents precede children
                // in the file.
                bones[i].SetParent(parents[i] < 0 ? model.transform : bones[parents[i]], false);
                bones[i].localPosition = bonePositions[i];
                bones[i].localRotation = boneRotations[i];
                bones[i].localScale = boneScales[i];
            }
            foreach ((string name, Mesh mesh) in parts)
            {
                var child = new GameObject(name);
                child.transform.SetParent(model.transform, false);
                var renderer = child.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = mesh;
                renderer.sharedMaterial = material;
                // Each renderer gets the same bones array, so the bone indices in every part's
                // weights refer to file order.
                renderer.bones = bones;
                // The first bone in the file becomes the root; a rig with no bones uses the model
                // object.
                renderer.rootBone = bones.Length > 0 ? bones[0] : model.transform;
                // Bone4 lets all four weights read per vertex take effect.
                renderer.quality = SkinQuality.Bone4;
            }
            return model;
        }

        // Blender's Z-up values turned Y-up, as TodoExtraSkins.ToRigSpace does (rotations turned the same way).
        private static Vector3 ToRigSpace(Vector3 stored) => new Vector3(stored.x, stored.z, -stored.y);

        private void Load()
        {
            if (parts != null)
            {
                return;
            }
            string path = JujutsuAssetPaths.Find("assets", MaterialPrefix);
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                // Both the eight-character tag and version 2 must match; ReadChars uses the
                // reader's default UTF-8 decoding.
                if (new string(reader.ReadChars(8)) != "SUKNMDL1" || reader.ReadInt32() != 2)
                {
                    throw new InvalidDataException("rig is not SUKNMDL1 v2: " + path);
                }
                int boneCount = reader.ReadInt32();
                boneNames = new string[boneCount];
                parents = new int[boneCount];
                bonePositions = new Vector3[boneCount];
                boneRotations = new Quaternion[boneCount];
                boneScales = new Vector3[boneCount];
                // Parent-relative rests; a parent comes before its children. The bind poses follow the built hierarchy.
                var bindPoses = new Matrix4x4[boneCount];
                var toModel = new Matrix4x4[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    boneNames[i] = reader.ReadString();
                    parents[i] = reader.ReadInt32();
                    bonePositions[i] = ToRigSpace(Read(reader));
                    var q = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    // The quaternion's vector part gets the same swap as positions, (x, y, z) to
                    // (x, z, -y), with w kept.
                    boneRotations[i] = new Quaternion(q.x, q.z, -q.y, q.w);
                    Vector3 s = Read(reader);
                    // Scales only swap y and z, with no sign flip, so a positive scale stays
                    // positive.
                    boneScales[i] = new Vector3(s.x, s.z, s.y);
                    Matrix4x4 local = Matrix4x4.TRS(bonePositions[i], boneRotations[i], boneScales[i]);
                    // Chains parent transforms: a bone with parent 1 gets toModel[1] * local, so
                    // the parent must have been read first. The inverse maps model-space vertices
                    // into that bone's rest space.
                    toModel[i] = parents[i] < 0 ? local : toModel[parents[i]] * local;
                    bindPoses[i] = toModel[i].inverse;
                }

                parts = new List<(string, Mesh)>();
                int partCount = reader.ReadInt32();
                for (int p = 0; p < partCount; p++)
                {
                    string name = reader.ReadString();
                    reader.ReadInt32();   // outfit: the rig's parts are all its body
                    reader.ReadString();
                    reader.ReadString();  // texture: the rig's material is plain
                    reader.ReadBoolean();
                    int vertexCount = reader.ReadInt32();
                    var vertices = new Vector3[vertexCount];
                    var normals = new Vector3[vertexCount];
                    var uvs = new Vector2[vertexCount];
                    var weights = new BoneWeight[vertexCount];
                    for (int v = 0; v < vertexCount; v++)
                    {
                        vertices[v] = ToRigSpace(Read(reader));
                        normals[v] = ToRigSpace(Read(reader));
                        uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        // Per vertex, the four bone indices come first, then the four matching
                        // weights.
                        weights[v] = new BoneWeight
                        {
                            boneIndex0 = reader.ReadInt32(), boneIndex1 = reader.ReadInt32(),
                            boneIndex2 = reader.ReadInt32(), boneIndex3 = reader.ReadInt32(),
                            weight0 = reader.ReadSingle(), weight1 = reader.ReadSingle(),
                            weight2 = reader.ReadSingle(), weight3 = reader.ReadSingle(),
                        };
                    }
                    // A count comes first, then a flat index list with three entries per triangle.
                    var triangles = new int[reader.ReadInt32()];
                    for (int i = 0; i < triangles.Length; i++)
                    {
                        triangles[i] = reader.ReadInt32();
                    }
                    var mesh = new Mesh
                    {
                        name = "mesh" + Asset + "_" + name,
                        indexFormat = vertexCount > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16,
                    };
                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    mesh.uv = uvs;
                    mesh.boneWeights = weights;
                    // All parts share one bind pose array because they skin the same bones.
                    mesh.bindposes = bindPoses;
                    mesh.triangles = triangles;
                    // Bounds come from the rest-pose vertices.
                    mesh.RecalculateBounds();
                    parts.Add((name, mesh));
                }
            }
            // Created after the file is closed, once per rig, and shared by every renderer Build
            // makes.
            material = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = "mat" + Asset };
            Plugin.Log.LogInfo($"rig: loaded file={MaterialPrefix} bones={boneNames.Length} parts={parts.Count}");
        }

        private static Vector3 Read(BinaryReader reader) =>
            new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}
