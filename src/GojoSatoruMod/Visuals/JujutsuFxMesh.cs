using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // Runtime FX geometry. Angles run in radians from local +X toward +Z (the same as JujutsuGroundField.PointAt).
    internal static class JujutsuFxMesh
    {
        // A GameObject with a fresh mesh (the caller owns and destroys it) and a prepared renderer.
        internal static GameObject Object(string name, out Mesh mesh, out MeshRenderer renderer)
        {
            mesh = new Mesh { name = name };
            // Marked dynamic because Ring, Cone and Ribbon rebuild it in place.
            mesh.MarkDynamic();
            return Showing(name, mesh, out renderer);
        }

        // A GameObject showing a shared mesh in a new material of that layer, which goes with it.
        internal static GameObject Dressed(string name, Mesh mesh, Color colour, JujutsuFxLayer layer, Texture2D texture,
            out Material material)
        {
            GameObject item = Showing(name, mesh, out MeshRenderer renderer);
            material = JujutsuFxMaterials.CreateLayerMaterial("mat" + name, colour, layer, texture);
            renderer.sharedMaterial = material;
            JujutsuFxMaterials.Claim(item, material);
            return item;
        }

        private static GameObject Showing(string name, Mesh mesh, out MeshRenderer renderer)
        {
            var item = new GameObject(name);
            item.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = item.AddComponent<MeshRenderer>();
            JujutsuFxMaterials.PrepareRenderer(renderer);
            return item;
        }

        // A flat annulus in local XZ facing +Y: inner, middle and outer rows take the three colour stops. jitter pushes
        // the middle and outer rows out by up to that share of the band, smoothly and the same for a given seed; lift
        // raises every row at an angle. Rebuilt into the same mesh; the last segment joins the first (no seam).
        internal static void Ring(Mesh mesh, float innerRadius, float outerRadius, Color inner, Color middle, Color outer,
            int segments, float jitter, int seed, Func<float, float> lift = null)
        {
            segments = Mathf.Max(3, segments);
            var band = outerRadius - innerRadius;
            // Vertex rows: inner at 0..s-1, middle at s..2s-1, outer at 2s..3s-1.
            var vertices = new Vector3[segments * 3];
            var colours = new Color[vertices.Length];
            for (var i = 0; i < segments; i++)
            {
                var angle = i * Mathf.PI * 2f / segments;
                var way = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var up = Vector3.up * (lift?.Invoke(angle) ?? 0f);
                // Wobble is in [0,1), so only outward pushes occur. For example, inner 1, outer 2
                // and jitter 0.5 give a band of 1, an outer edge of 2 to 2.5 and a middle of 1.5
                // to 1.75.
                var push = jitter * band * Wobble(seed, i, segments);
                vertices[i] = way * innerRadius + up;
                vertices[segments + i] = way * (innerRadius + band * 0.5f + push * 0.5f) + up;
                vertices[2 * segments + i] = way * (outerRadius + push) + up;
                colours[i] = inner; colours[segments + i] = middle; colours[2 * segments + i] = outer;
            }
            // Two strips, each with six indices per segment.
            var triangles = new List<int>(segments * 12);
            Strip(triangles, 0, segments, segments, true);
            Strip(triangles, segments, 2 * segments, segments, true);
            Fill(mesh, vertices, colours, null, triangles);
        }

        // A cone along local +Z: the core colour at its apex (the origin), the rim colour on a circle of radius rimRadius
        // at z = length, the rim's radius varying by up to jitter/4 with the seed.
        internal static void Cone(Mesh mesh, float rimRadius, float length, Color core, Color rim, int segments, float jitter, int seed)
        {
            segments = Mathf.Max(3, segments);
            var vertices = new Vector3[segments + 1];
            var colours = new Color[vertices.Length];
            colours[0] = core;
            var triangles = new List<int>(segments * 3);
            for (var i = 0; i < segments; i++)
            {
                var angle = i * Mathf.PI * 2f / segments;
                // (Wobble − 0.5) is in [−0.5,0.5), so the rim spans ±jitter/8. With rimRadius 1
                // and jitter 1, that is 0.875 to 1.125.
                var reach = rimRadius * (1f + jitter * 0.25f * (Wobble(seed, i, segments) - 0.5f));
                vertices[i + 1] = new Vector3(Mathf.Cos(angle) * reach, Mathf.Sin(angle) * reach, length);
                colours[i + 1] = rim;
                // A fan from the apex; the last triangle wraps back to vertex 1.
                triangles.Add(0); triangles.Add(i + 1); triangles.Add((i + 1) % segments + 1);
            }
            Fill(mesh, vertices, colours, null, triangles);
        }

        // A strip along a world-space path turned to face along `facing`: edge, spine, edge across, with width(t) edge to
        // edge and t the share of the path's length. The bounds follow the path.
        internal static void Ribbon(Mesh mesh, List<Vector3> path, Vector3 facing, Func<float, float> width,
            Func<float, Color> edge, Func<float, Color> spine)
        {
            var count = path.Count;
            // Fewer than two points leave an empty mesh instead of the old shape.
            if (count < 2) { mesh.Clear(); return; }
            var along = new float[count];
            for (var i = 1; i < count; i++) along[i] = along[i - 1] + Vector3.Distance(path[i - 1], path[i]);
            // The floor avoids dividing by zero when every point coincides.
            var length = Mathf.Max(1e-5f, along[count - 1]);
            var vertices = new Vector3[count * 3];
            var colours = new Color[vertices.Length];
            var uvs = new Vector2[vertices.Length];
            for (var i = 0; i < count; i++)
            {
                var t = along[i] / length;
                // Central difference inside the path, one-sided at the two ends.
                var tangent = path[Mathf.Min(i + 1, count - 1)] - path[Mathf.Max(i - 1, 0)];
                var across = Vector3.Cross(tangent, facing).normalized;
                // The tangent is parallel to facing, so the width is laid horizontally instead.
                if (across == Vector3.zero) across = Vector3.Cross(tangent, Vector3.up).normalized;
                // Reached only when the tangent is zero or vertical, e.g. repeated points.
                if (across == Vector3.zero) across = Vector3.right;
                var half = across * (width(t) * 0.5f);
                vertices[i] = path[i] - half;
                vertices[count + i] = path[i];
                vertices[2 * count + i] = path[i] + half;
                colours[i] = colours[2 * count + i] = edge(t);
                colours[count + i] = spine(t);
                // U runs along the path and V runs across it, from edge 0 through the spine at 0.5
                // to edge 1.
                uvs[i] = new Vector2(t, 0f); uvs[count + i] = new Vector2(t, 0.5f); uvs[2 * count + i] = new Vector2(t, 1f);
            }
            var triangles = new List<int>((count - 1) * 12);
            Strip(triangles, 0, count, count, false);
            Strip(triangles, count, 2 * count, count, false);
            Fill(mesh, vertices, colours, uvs, triangles);
        }

        // Quads between two rows of `count` vertices, wound to face along Cross(row direction, from -> to).
        private static void Strip(List<int> triangles, int from, int to, int count, bool closed)
        {
            // An open strip has count − 1 quads; a closed one adds the quad from the last vertex
            // back to the first.
            for (var i = 0; i < (closed ? count : count - 1); i++)
            {
                var next = (i + 1) % count;
                triangles.Add(to + i); triangles.Add(from + i); triangles.Add(to + next);
                triangles.Add(from + i); triangles.Add(from + next); triangles.Add(to + next);
            }
        }

        private static void Fill(Mesh mesh, Vector3[] vertices, Color[] colours, Vector2[] uvs, List<int> triangles)
        {
            // Clearing first lets a shorter vertex array replace the old one without clashing with
            // the old triangles' indices.
            mesh.Clear();
            mesh.vertices = vertices;
            mesh.colors = colours;
            if (uvs != null) mesh.uv = uvs;
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        // Smooth seeded noise in [0,1) around a closed loop of `count` steps: knots every 6 steps, eased between.
        private static float Wobble(int seed, int step, int count)
        {
            // 24 segments give 4 knots, one every 6 steps. The minimum of 3 keeps small loops
            // varied.
            var knots = Mathf.Max(3, count / 6);
            var at = step * (float)knots / count;
            var k = Mathf.FloorToInt(at);
            var f = at - k;
            // step < count keeps k below knots, and (k+1) % knots eases the last knot into the
            // first, so the loop closes smoothly. The easing is smoothstep.
            return Mathf.Lerp(Hash(seed, k % knots), Hash(seed, (k + 1) % knots), f * f * (3f - 2f * f));
        }

        internal static float Hash(int seed, int k)
        {
            unchecked
            {
                // Overflow wraps on purpose; the result depends only on seed and k.
                var h = (uint)(seed * 374761393 + k * 668265263);
                h = (h ^ (h >> 13)) * 1274126177u;
                // The low 24 bits over 2^24 give [0,1), and every value is exact in a float.
                return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777216f;
            }
        }
    }
}
