using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // The world floor around a point, probed once on a polar grid (angles x rings) and read back without raycasts.
    // Angles are radians from +X toward +Z, as JujutsuFxMesh.Ring's lift gets them.
    internal sealed class JujutsuGroundField
    {
        /// <summary>
        /// Probes start 2 above the point and run 6 down. A floor counts from 2 above to 4 below
        /// the point.
        /// </summary>
        private const float Rise = 2f;
        private readonly Vector3 centre;
        private readonly float radius;
        private readonly int angles;
        private readonly int rings;
        // Floor heights by ring (0 = the centre) and angle; a probe that missed takes the height inward of it.
        private readonly float[] heights;

        private JujutsuGroundField(Vector3 centre, float radius, int angles, int rings)
        {
            this.centre = centre; this.radius = radius; this.angles = angles; this.rings = rings;
            // Row 0 is the centre, repeated once per angle, so ring 1 has an inner row to blend
            // from.
            heights = new float[(rings + 1) * angles];
        }

        internal bool HasFloor { get; private set; }

        // A floor counts when at least half of the probes (angleCount angles x ringCount rings, and the centre) found one.
        internal static JujutsuGroundField Sample(Vector3 centre, float radius, int angleCount, int ringCount)
        {
            var field = new JujutsuGroundField(centre, Mathf.Max(0.05f, radius), Mathf.Max(3, angleCount), Mathf.Max(1, ringCount));
            var found = Probe(centre, out var middle) ? 1 : 0;
            for (var a = 0; a < field.angles; a++) field.heights[a] = middle;
            for (var r = 1; r <= field.rings; r++)
                for (var a = 0; a < field.angles; a++)
                {
                    var angle = a * Mathf.PI * 2f / field.angles;
                    var reach = field.radius * r / field.rings;
                    var at = centre + new Vector3(Mathf.Cos(angle) * reach, 0f, Mathf.Sin(angle) * reach);
                    var hit = Probe(at, out var height);
                    if (hit) found++;
                    // Misses chain inward. A run of misses keeps the last hit's height, or the
                    // centre's height.
                    field.heights[r * field.angles + a] = hit ? height : field.heights[(r - 1) * field.angles + a];
                }
            // For example, 8 angles and 2 rings make 17 probes, so a floor needs at least 9 hits.
            field.HasFloor = found * 2 >= field.angles * field.rings + 1;
            return field;
        }

        // The floor point at (angle, reach) from the centre, raised by clearance; reaches past the sampled radius keep
        // the outer ring's height.
        internal Vector3 PointAt(float angle, float reach, float clearance)
        {
            // Repeat folds negative angles and angles past one turn into [0, angles).
            var turn = Mathf.Repeat(angle / (Mathf.PI * 2f), 1f) * angles;
            // The modulo guards turn landing exactly on angles from rounding.
            var a0 = Mathf.FloorToInt(turn) % angles;
            var a1 = (a0 + 1) % angles;
            var fa = turn - Mathf.Floor(turn);
            // The height is clamped to the outer ring, but the point itself still sits at the full
            // reach.
            var ring = Mathf.Clamp(reach / radius * rings, 0f, rings);
            // Capped so that row r0 + 1 exists; at the outer ring, fr becomes 1.
            var r0 = Mathf.Min(Mathf.FloorToInt(ring), rings - 1);
            var fr = ring - r0;
            var inner = Mathf.Lerp(heights[r0 * angles + a0], heights[r0 * angles + a1], fa);
            var outer = Mathf.Lerp(heights[(r0 + 1) * angles + a0], heights[(r0 + 1) * angles + a1], fa);
            return new Vector3(centre.x + Mathf.Cos(angle) * reach, Mathf.Lerp(inner, outer, fr) + clearance,
                centre.z + Mathf.Sin(angle) * reach);
        }

        private static bool Probe(Vector3 at, out float height)
        {
            var hit = Physics.Raycast(at + Vector3.up * Rise, Vector3.down, out var info, Rise * 3f,
                RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // A miss reports the probe's own height, which for the centre is centre.y.
            height = hit ? info.point.y : at.y;
            return hit;
        }
    }
}
