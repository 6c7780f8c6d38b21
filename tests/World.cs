using System.Collections.Generic;
using System.Linq;
using AoiTodo.Example;
using BepInEx.Logging;
using GojoSatoruMod.Components;
using RoR2;
using UnityEngine;
using Xunit;

// One world per process, as in the game: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AoiTodo.Tests
{
    // Every test starts a run through the start (example/Session): both plugins loaded once as BepInEx would, a
    // fresh run on flat ground, Todo spawned from his survivor's prefab as the local player.
    internal static class World
    {
        /// <summary>
        /// Static and registered once, so it keeps lines from plugin loading through every run in
        /// the process.
        /// </summary>
        private static readonly Lines log = new Lines();
        private static int since;

        static World() => BepInEx.Logging.Logger.Listeners.Add(log);

        internal static Session Start(bool client = false)
        {
            var session = new Session(client);
            // No crit chance, so no damage depends on a crit roll (a Black Flash's crit is forced, not rolled).
            session.Todo.baseCrit = 0f;
            // The zeroed base crit reaches the live stats only once they are recalculated.
            session.Todo.RecalculateStats();
            // Taken after the session is built, so Log leaves out lines from loading and from
            // setting up this run.
            since = log.Items.Count;
            return session;
        }

        // Every log line since the plugins loaded, and those since the current run started.
        internal static IReadOnlyList<string> FullLog => log.Items;

        internal static IEnumerable<string> Log => log.Items.Skip(since);

        internal static bool Logged(string part) => Log.Any(line => line.Contains(part));

        internal static CursedEnergyController Energy(this Session session)
            => session.Todo.GetComponent<CursedEnergyController>();

        // A plain host body standing at the point (the start's `spawn`).
        internal static CharacterBody Enemy(this Session session, float x, float z, string name = "Lemurian")
            => session.Spawn("enemy", name, new Vector3(x, 0f, z));

        // 2000 health, so no roll's blow can leave too little for the next to show.
        internal static CharacterBody Sturdy(this CharacterBody body)
        {
            body.baseMaxHealth = 2000f;
            // The raised base health takes effect only once stats are recalculated.
            body.RecalculateStats();
            return body;
        }

        internal static float Health(this CharacterBody body) => body.healthComponent.health;

        /// <summary>
        /// Null when no enabled text object has that name; the first match wins if several do.
        /// </summary>
        internal static string Hud(string name)
            => Object.FindObjectsOfType<RoR2.UI.HGTextMeshProUGUI>().FirstOrDefault(text => text.enabled && text.gameObject.name == name)?.text;

        private sealed class Lines : ILogListener
        {
            internal readonly List<string> Items = new List<string>();

            public void LogEvent(object sender, LogEventArgs eventArgs) => Items.Add(eventArgs.Data?.ToString());
        }
    }
}
