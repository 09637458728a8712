using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace LorlaVel.Tests
{
    /// <summary>
    /// The stand-in's camera list in the working directory, and cameras found through it.
    /// </summary>
    internal static class Cameras
    {
        public const int Timeout = 5000;

        /// <summary>
        /// Replaces the list in one step, so the stand-in never reads a half-written file.
        /// </summary>
        public static void Write(params string[] lines)
        {
            File.WriteAllLines("cameras.txt.new", lines);
            File.Move("cameras.txt.new", "cameras.txt", true);
        }

        public static void Until(System.Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, Timeout), "timed out");
        }

        /// <summary>
        /// Scans all interfaces until count cameras are found; keyed by device identifier.
        /// </summary>
        public static IDictionary<string, Identity> Find(int count)
        {
            ConcurrentDictionary<string, Identity> found = new ConcurrentDictionary<string, Identity>();
            using (FLIRScanner scanner = new FLIRScanner())
            {
                scanner.CameraFound += (sender, e) => found[e.DeviceIdentity.DeviceIdentifier] = e.DeviceIdentity;
                scanner.Start(ScanDevicesFlag.All);
                Until(() => found.Count >= count);
                scanner.Stop();
            }
            return found;
        }
    }
}
