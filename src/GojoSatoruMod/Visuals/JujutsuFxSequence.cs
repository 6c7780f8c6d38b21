using System;
using System.Collections.Generic;
using UnityEngine;

namespace GojoSatoruMod.Visuals
{
    // A timed effect: While callbacks get t = elapsed / seconds every frame (game time), the last one exactly 1, and
    // each AtSeconds action fires once (any still waiting fire with that last tick). One hidden runner ticks them all.
    internal sealed class JujutsuFxSequence
    {
        private static readonly List<JujutsuFxSequence> running = new List<JujutsuFxSequence>();
        private static Runner runner;
        private static bool failureLogged;

        private readonly List<Action<float>> ticks = new List<Action<float>>();
        private readonly List<(float at, Action action)> timed = new List<(float, Action)>();
        private readonly float seconds;
        private readonly float started;
        private bool done;

        private JujutsuFxSequence(float seconds)
        {
            this.seconds = Mathf.Max(1e-3f, seconds);
            started = Time.time;
        }

        internal static JujutsuFxSequence Run(float seconds)
        {
            if (!runner)
            {
                var host = new GameObject("JujutsuFxSequence") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(host);
                runner = host.AddComponent<Runner>();
            }
            var sequence = new JujutsuFxSequence(seconds);
            running.Add(sequence);
            return sequence;
        }

        internal JujutsuFxSequence While(Action<float> tick)
        {
            if (tick != null) ticks.Add(tick);
            return this;
        }

        internal JujutsuFxSequence AtSeconds(float seconds, Action action)
        {
            if (action != null) timed.Add((seconds, action));
            return this;
        }

        private void Step()
        {
            var elapsed = Time.time - started;
            var t = Mathf.Clamp01(elapsed / seconds);
            try
            {
                foreach (var tick in ticks) tick(t);
                for (var i = 0; i < timed.Count; i++)
                {
                    if (t < 1f && elapsed < timed[i].at) continue;
                    var action = timed[i].action;
                    timed.RemoveAt(i--);
                    action();
                }
            }
            catch (Exception exception)
            {
                // A failed effect ends here; gameplay never waits on it.
                t = 1f;
                if (!failureLogged)
                {
                    failureLogged = true;
                    Plugin.Log?.LogWarning("fx: sequence callback failed sequence=ended gameplay=unaffected ex=" + exception);
                }
            }
            done = t >= 1f;
        }

        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                // Sequences started by a callback join the list and are ticked from the next pass on.
                for (int i = 0, count = running.Count; i < count; i++) running[i].Step();
                running.RemoveAll(sequence => sequence.done);
            }
        }
    }
}
