using System;
using System.Collections;
using BepInEx;
using BepInEx.Logging;

namespace GojoSatoruMod
{
    // Runs each startup step on its own: a failing step is logged by label and counted, and the rest still run.
    internal static class JujutsuStartup
    {
        private static int steps;
        private static int failures;
        private static int stepsAtMark;
        private static int running;
        private static BaseUnityPlugin host;

        internal static int FailureMark()
        {
            stepsAtMark = steps;
            return failures;
        }

        internal static void UseHost(BaseUnityPlugin plugin) => host = plugin;

        internal static void Step(string label, Action action)
        {
            steps++;
            try
            {
                action();
                Plugin.Log.LogInfo($"startup: step ok label={label}");
            }
            catch (Exception ex)
            {
                Failed(label, ex);
            }
        }

        // A routine runs on the host, one MoveNext per resume; it counts as ok once it ends without throwing.
        internal static void Step(string label, Func<IEnumerator> routine)
        {
            steps++;
            try
            {
                if (!host)
                {
                    throw new InvalidOperationException("no host to run the routine (UseHost was not called)");
                }
                // Made before it counts as running, so a factory that throws leaves the count as it was.
                IEnumerator inner = routine();
                running++;
                host.StartCoroutine(Run(label, inner));
            }
            catch (Exception ex)
            {
                Failed(label, ex);
            }
        }

        internal static void Survivor(string key, Action initialize) => Step("survivor " + key, initialize);

        // A routine step counts when it ends, so the summary waits for the routines still running.
        internal static void Loaded(string name, string version, int failuresBefore, ManualLogSource log)
        {
            int counted = steps - stepsAtMark;
            if (running > 0 && host)
            {
                host.StartCoroutine(LoadedOnceDone(name, version, counted, failuresBefore, log));
                return;
            }
            log.LogInfo($"{name} {version}: Loaded steps={counted} failures={failures - failuresBefore}");
        }

        private static IEnumerator LoadedOnceDone(string name, string version, int counted, int failuresBefore, ManualLogSource log)
        {
            while (running > 0)
            {
                yield return null;
            }
            log.LogInfo($"{name} {version}: Loaded steps={counted} failures={failures - failuresBefore}");
        }

        private static IEnumerator Run(string label, IEnumerator inner)
        {
            while (true)
            {
                object current;
                try
                {
                    if (!inner.MoveNext())
                    {
                        break;
                    }
                    current = inner.Current;
                }
                catch (Exception ex)
                {
                    running--;
                    Failed(label, ex);
                    yield break;
                }
                yield return current;
            }
            running--;
            Plugin.Log.LogInfo($"startup: step ok label={label}");
        }

        private static void Failed(string label, Exception ex)
        {
            failures++;
            Plugin.Log.LogError($"startup: step failed label={label} ex={ex}");
        }
    }
}
