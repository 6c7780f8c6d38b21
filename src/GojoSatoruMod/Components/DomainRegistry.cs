/*
 * Keeps one shared list of spherical domains. Open records each caster, centre and radius with the
 * opening time, and reading Rooms first removes every room whose caster is null or destroyed, so
 * readers see only live casters.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Components
{
    // The open domains. A room is a sphere around its centre; its wall is the sphere's surface.
    internal static class DomainRegistry
    {
        internal sealed class Room
        {
            internal Room(CharacterBody caster, Vector3 centre, float radius)
            {
                Caster = caster;
                Centre = centre;
                Radius = radius;
                OpenedAt = Time.time;
            }

            internal CharacterBody Caster { get; }

            internal float OpenedAt { get; }

            internal Vector3 Centre { get; }

            internal float Radius { get; }

            /// <summary>
            /// Compares squared distances, so no square root is taken; the comparison is strict, so
            /// a point exactly on the wall is outside.
            /// </summary>
            internal bool Holds(Vector3 point) => (point - Centre).sqrMagnitude < Radius * Radius;
        }

        private static readonly List<Room> rooms = new List<Room>();

        // A domain collapses with its caster.
        internal static IReadOnlyList<Room> Rooms
        {
            get
            {
                // The Unity object test also treats a destroyed body as missing, so its room is
                // dropped on the next read.
                rooms.RemoveAll(room => !room.Caster);
                return rooms;
            }
        }

        internal static Room Open(CharacterBody caster, Vector3 centre, float radius)
        {
            var room = new Room(caster, centre, radius);
            rooms.Add(room);
            Plugin.Log.LogInfo($"domain: open caster={(caster ? caster.GetDisplayName() : "none")} centre={centre:F1} radius={radius:F1}m");
            return room;
        }
    }
}
