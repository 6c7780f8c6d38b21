using GojoSatoruMod.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Domain walls: the room whose surface lies between two bodies or points.
    internal static class DomainBarrier
    {
        private static readonly Color WallColour = new Color(0.85f, 0.9f, 1f, 0.8f);
        private static int touchesLogged;

        internal static int WalledCount => DomainRegistry.Rooms.Count;

        // The point that decides which side of a wall a body is on.
        internal static Vector3 Point(CharacterBody body) => body ? body.corePosition : Vector3.zero;

        /// <summary>
        /// A missing body on either side means no wall is between them.
        /// </summary>
        internal static DomainRegistry.Room Divides(CharacterBody body, CharacterBody other)
            => body && other ? Divides(body, Point(other)) : null;

        internal static DomainRegistry.Room Divides(CharacterBody body, Vector3 point)
        {
            if (!body)
            {
                return null;
            }

            Vector3 from = Point(body);
            foreach (DomainRegistry.Room room in DomainRegistry.Rooms)
            {
                // A room divides the two only when exactly one of them is inside it. The first
                // such room in the registry wins.
                if (room.Holds(from) != room.Holds(point))
                {
                    return room;
                }
            }

            return null;
        }

        // The first wall met going from `from` to `to` and `margin` beyond; hit and room are left as they were
        // when there is none.
        internal static bool FirstWall(Vector3 from, Vector3 to, float margin, ref Vector3 hit, ref DomainRegistry.Room room)
        {
            Vector3 along = to - from;
            float reach = along.magnitude;
            // A segment shorter than 1e-5 meets no wall.
            if (reach < 1e-5f)
            {
                return false;
            }

            Vector3 direction = along / reach;
            reach += margin;
            float nearest = float.MaxValue;
            DomainRegistry.Room met = null;
            foreach (DomainRegistry.Room candidate in DomainRegistry.Rooms)
            {
                // |from + direction * t - centre| = radius, both roots.
                Vector3 offset = from - candidate.Centre;
                float b = Vector3.Dot(offset, direction);
                // With a unit direction, t² + 2bt + (|offset|² − r²) = 0. Example: starting at a
                // centre with radius 5 gives b = 0 and disc = 25, so the roots are ±5.
                float disc = b * b - (offset.sqrMagnitude - candidate.Radius * candidate.Radius);
                if (disc < 0f)
                {
                    continue;
                }

                float root = Mathf.Sqrt(disc);
                // The nearer root is used when it lies ahead. From inside the room it lies behind,
                // so the far root, where the path leaves, is used.
                float t = -b - root > 1e-4f ? -b - root : -b + root;
                // Roots within 1e-4 are skipped, so a start point lying on a wall does not count
                // as meeting it.
                if (t > 1e-4f && t <= reach && t < nearest)
                {
                    nearest = t;
                    met = candidate;
                }
            }

            if (met == null)
            {
                return false;
            }

            hit = from + direction * nearest;
            room = met;
            return true;
        }

        // Shows the wall where something met it.
        internal static void Touch(DomainRegistry.Room room, Vector3 at)
        {
            if (room == null)
            {
                return;
            }

            // A touch exactly at the centre has no outward direction, so it faces up.
            Vector3 normal = (at - room.Centre).sqrMagnitude > 1e-6f ? (at - room.Centre).normalized : Vector3.up;
            JujutsuMotes.Burst(at, normal, WallColour, 0.8f, JujutsuMoteKind.Sparkle, 8);
            // Only the first 12 touches per process are logged.
            if (touchesLogged < 12)
            {
                touchesLogged++;
                Plugin.Log.LogInfo($"domain: wall touched caster={(room.Caster ? room.Caster.GetDisplayName() : "none")} at={at:F1}");
            }
        }
    }
}
