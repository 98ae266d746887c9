using System.Collections.Generic;
using System.IO;
using System.Linq;
using RiftMagic.Example;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("RiftMagic.Tests.ByName", "RiftMagic.Tests")]

namespace RiftMagic.Tests
{
    /// <summary>
    /// The one world the tests share: the plug-in started once, as the example starts it, with
    /// every log line kept.
    /// </summary>
    internal static class World
    {
        /// <summary>
        /// Locked on every use, because the logger may write from other threads.
        /// </summary>
        internal static readonly List<string> Log = new List<string>();

        /// <summary>
        /// A new folder per run, so saves and config never carry over between runs.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "riftmagic-tests-" + System.Guid.NewGuid().ToString("N"));

        private static bool _started;

        internal static void Start()
        {
            // Every test calls Start; the plug-in and the log handler are set up only once per
            // process.
            if (_started)
            {
                return;
            }
            _started = true;
            Jotunn.Logger.Logged += (level, text) =>
            {
                lock (Log)
                {
                    Log.Add(level + ": " + text);
                }
            };
            // Seeded once, so the random numbers and ids are the same on every run.
            UnityEngine.Random.InitState(1);
            Host.Start(Root);
        }

        /// <summary>Log lines written since <paramref name="mark"/> (a count taken from Log.Count).</summary>
        internal static List<string> LogSince(int mark)
        {
            lock (Log)
            {
                // The mark must be a count taken earlier from Log.Count, never larger than it now
                // is.
                return Log.GetRange(mark, Log.Count - mark);
            }
        }
    }

    /// <summary>
    /// The test classes in the order of their names (xunit's own order is new each run), so every
    /// run meets the shared world the same way.
    /// </summary>
    public class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            // Ordinal, so the culture cannot change the order.
            return testCollections.OrderBy(c => c.DisplayName, System.StringComparer.Ordinal);
        }
    }
}
