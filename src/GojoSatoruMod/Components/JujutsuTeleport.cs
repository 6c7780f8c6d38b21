using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // Feet, motor positions and safe places to set a body down.
    internal static class JujutsuTeleport
    {
        internal enum Footing
        {
            Level,
            Enemy,
            Ally,
            OntoBody
        }

        // A floor this close below the asked point is stood on; farther down, a Level spot is an over-drop.
        private const float ShortDrop = 3f;
        // A floor this far below still counts as inside the map.
        private const float MapReach = 200f;
        // Floor probes start this far above the asked point, so a point just under the surface still finds it.
        private const float Lift = 1f;
        private const float Skin = 0.1f;
        private const int Directions = 6;
        private static readonly float[] Rings = { 1.5f, 3f };
        private static int refusalsLogged;

        private static int World => LayerIndex.world.mask;

        internal static Vector3 FootOf(CharacterBody body) => body.footPosition;

        // Where to put the motor so the feet end on footDestination: the body keeps its transform-to-feet offset.
        internal static Vector3 MotorPoint(CharacterBody body, Vector3 footDestination)
            => footDestination + (body.transform.position - FootOf(body));

        // A clear standing spot at or near `wanted`, or `stood` unchanged when there is none.
        internal static Vector3 UnblockedPoint(Vector3 wanted, CharacterBody body, Vector3 stood, Footing footing, string reason)
        {
            string why = null;
            for (int i = 0; i <= Rings.Length * Directions; i++)
            {
                Vector3 candidate = wanted;
                if (i > 0)
                {
                    candidate += Quaternion.Euler(0f, (i - 1) % Directions * (360f / Directions), 0f)
                        * Vector3.forward * Rings[(i - 1) / Directions];

                    // An offset must not reach its spot through a wall.
                    if (Physics.Linecast(wanted + Vector3.up * Lift, candidate + Vector3.up * Lift, World, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                }

                string refused = Footed(candidate, footing, out Vector3 spot) ?? (Clear(spot, body) ? null : "in-wall");
                if (refused == null)
                {
                    return spot;
                }

                why ??= refused;
            }

            if (refusalsLogged < 12)
            {
                refusalsLogged++;
                Plugin.Log.LogInfo($"teleport: no place reason={reason} footing={footing} who={(body ? body.GetDisplayName() : "none")} "
                    + $"wanted={wanted:F1} why={why}");
            }

            return stood;
        }

        // Whether the body's capsule fits standing at this foot point (the world only: bodies make room).
        internal static bool Clear(Vector3 foot, CharacterBody body)
        {
            Capsule(body, out float radius, out float height);
            Vector3 bottom = foot + Vector3.up * (radius + Skin);
            Vector3 top = foot + Vector3.up * Mathf.Max(radius + Skin, height - radius);
            return !Physics.CheckCapsule(bottom, top, radius, World, QueryTriggerInteraction.Ignore);
        }

        // Whether there is a floor below the body's centre standing here.
        internal static bool InsideMap(Vector3 foot, CharacterBody body)
        {
            Capsule(body, out _, out float height);
            return Physics.Raycast(foot + Vector3.up * (height * 0.5f), Vector3.down, out _,
                height * 0.5f + MapReach, World, QueryTriggerInteraction.Ignore);
        }

        // Sets the spot on the floor below a point; null when it may be stood on, else why not. A Level spot must
        // stand on the floor; the other footings may stay in the air over one (a flying stone, a flier's place).
        private static string Footed(Vector3 point, Footing footing, out Vector3 spot)
        {
            spot = point;
            if (!Physics.Raycast(point + Vector3.up * Lift, Vector3.down, out RaycastHit floor, Lift + MapReach,
                    World, QueryTriggerInteraction.Ignore))
            {
                return "outside-map";
            }

            if (point.y - floor.point.y <= ShortDrop)
            {
                spot = floor.point;
                return null;
            }

            return footing == Footing.Level ? "over-drop" : null;
        }

        // The body's capsule in world metres; a human-sized one when the body has none.
        private static void Capsule(CharacterBody body, out float radius, out float height)
        {
            CapsuleCollider capsule = !body ? null
                : body.characterMotor && body.characterMotor.Motor ? body.characterMotor.Motor.Capsule
                : body.GetComponent<CapsuleCollider>();
            if (!capsule)
            {
                radius = 0.5f;
                height = 1.8f;
                return;
            }

            Vector3 scale = capsule.transform.lossyScale;
            radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            height = Mathf.Max(capsule.height * Mathf.Abs(scale.y), radius * 2f);
        }
    }
}
