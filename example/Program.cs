// A caller's part: scans for cameras, streams a few frames from the first one found and shows
// the DHCP settings of the network cameras. On the stand-in's sample list:
//   EMULATED_CAMERAS=stubs/cameras.txt dotnet run --project example
using System;
using System.Collections.Generic;
using System.Threading;

namespace LorlaVel.Example
{
    public static class Program
    {
        /// <summary>
        /// Main runs three stages in order: a one-second scan, a short grab from the first camera
        /// found, then a DHCP change on each camera that has IP settings.
        /// </summary>
        public static void Main()
        {
            // Filled by the CameraFound handler under a lock on the list itself; Main reads it
            // without the lock only after Stop, which returns once no scan callback can come any
            // more.
            List<Identity> cameras = new List<Identity>();
            using (FLIRScanner scanner = new FLIRScanner())
            {
                scanner.CameraFound += (sender, e) =>
                {
                    Console.WriteLine("found {0} ({1})", e.DeviceIdentity.Name, e.DeviceIdentity.DeviceIdentifier);
                    lock (cameras)
                    {
                        cameras.Add(e.DeviceIdentity);
                    }
                };
                scanner.CameraLost += (sender, e) => Console.WriteLine("lost {0}", e.Device);
                scanner.DeviceError += (sender, e) => Console.WriteLine("scanner error {0}: {1}", e.ErrorCode, e.ErrorMessage);
                // Scans every interface for one second, then stops; cameras found after Stop are
                // not seen.
                scanner.Start(ScanDevicesFlag.All);
                Thread.Sleep(1000);
                scanner.Stop();
            }
            if (cameras.Count == 0)
            {
                Console.WriteLine("no camera found");
                return;
            }

            // The first camera in the order the CameraFound callbacks ran.
            Identity first = cameras[0];
            using (CameraAdapter adapter = new CameraAdapter())
            using (ManualResetEventSlim enough = new ManualResetEventSlim())
            {
                adapter.DeviceError += (sender, e) => Console.WriteLine("device error {0}: {1}", e.ErrorCode, e.ErrorMessage);
                adapter.StreamError += (sender, e) => Console.WriteLine("stream error {0}", e.ErrorCode);
                adapter.NonRecoverableError += (sender, e) => Console.WriteLine("link to the camera lost: {0}", e.ErrorCode);
                adapter.ImageReady += (sender, e) =>
                {
                    Console.WriteLine("frame {0}: {1} bytes, {2}x{3}", e.FrameCounter, e.Image.Length, e.WidthThermalImage, e.HeightThermalImage);
                    // Frame counters count up from 1, so the fifth frame releases the wait; later
                    // frames set the already-set event again, which does nothing.
                    if (e.FrameCounter >= 5)
                    {
                        enough.Set();
                    }
                };

                // Connect returns a CameraError that is only printed; whether to go on is decided
                // by IsConnected.
                Console.WriteLine("connect to {0}: {1}", first.Name, adapter.Connect(first));
                if (adapter.IsConnected())
                {
                    foreach (StreamingFormat format in first.Formats)
                    {
                        Console.WriteLine("format {0}: {1}", format.Index, format.Name);
                    }
                    adapter.StartGrabbing();
                    // Waits at most 5000 ms; on timeout the result is ignored and grabbing is
                    // stopped all the same, before the disconnect.
                    enough.Wait(5000);
                    adapter.StopGrabbing();
                    adapter.Disconnect();
                }
            }

            foreach (Identity camera in cameras)
            {
                // Cameras without valid IP settings, such as USB cameras, are skipped.
                if (!camera.IpSettings.IsValid)
                {
                    continue;
                }
                // Each camera gets its own IpConfig, disposed at the end of its iteration.
                using (IpConfig config = new IpConfig())
                {
                    Console.WriteLine("network settings of {0} ({1}): {2}", camera.Name, camera.IpSettings.IpAddress, config.Connect(camera));
                    if (config.IsConnected())
                    {
                        Console.WriteLine("DHCP can be set: {0}, enabled: {1}", config.IsSetDhcpSupported, config.IsDhcpEnabled);
                        Console.WriteLine("enable DHCP: {0}", config.EnableDhcp());
                        config.Disconnect();
                    }
                }
            }
        }
    }
}
