/*
 * Tests CameraAdapter on cameras listed through Cameras.Write and found with a scan, covering
 * connect results, stream selection, grabbing, DeviceError for bad indexes, and the errors raised
 * when a grabbing camera disappears. Each test writes its own list before scanning, so tests must
 * not run in parallel. That is why the assembly attribute in IpConfigTests disables
 * parallelization. The list columns are interface, identifier, name, ip, mac, formats, frame rates
 * and flags.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace LorlaVel.Tests
{
    public class CameraAdapterTests
    {
        /// <summary>
        /// Two network cameras, the second flagged locked; the call waits until both are found and
        /// keys them by identifier.
        /// </summary>
        private static IDictionary<string, Identity> FindCameras()
        {
            Cameras.Write(
                "network net-1 LabCam 192.0.2.10 00:11:22:33:44:55 640x480,320x240 30,20 -",
                "network net-2 LockedCam 192.0.2.11 00:11:22:33:44:56 640x480 30 locked");
            return Cameras.Find(2);
        }

        [Fact]
        public void ConnectsSelectsTheStreamAndGrabs()
        {
            // net-1 lists the formats 640x480 and 320x240 and the frame rates 30 and 20.
            Identity identity = FindCameras()["net-1"];
            ConcurrentQueue<int[]> frames = new ConcurrentQueue<int[]>();
            using (CameraAdapter adapter = new CameraAdapter())
            {
                // The event arguments are reused for every frame, so only copies are kept.
                adapter.ImageReady += (sender, e) => frames.Enqueue(new[] { e.Image.Length, (int)e.FrameCounter, e.WidthThermalImage, e.HeightThermalImage });
                Assert.Equal(CameraError.ConnectionNoError, adapter.Connect(identity));
                Assert.True(adapter.IsConnected());
                Assert.True(adapter.Heartbeat());

                // Formats[1] is 320x240, whose Index is its position, 1; frame rate index 1
                // selects 20.
                adapter.SetResolutionIndex(identity.Formats[1].Index);
                adapter.SetFrameRateIndex(1);
                Assert.Equal(1, adapter.GetResolutionIndex());
                Assert.Equal(1, adapter.GetFrameRateIndex());

                Assert.Equal(1, adapter.IsGrabberReady());
                adapter.StartGrabbing();
                Assert.True(adapter.IsGrabbing());
                // Waits up to 5000 ms for three frames; more can arrive before StopGrabbing, so
                // the checks below use frames.Count rather than 3.
                Cameras.Until(() => frames.Count >= 3);
                adapter.StopGrabbing();
                Assert.False(adapter.IsGrabbing());

                adapter.Disconnect();
                Assert.False(adapter.IsConnected());
            }

            // Every frame is 320 × 240 × 2 = 153600 bytes at 320x240, which shows the selected
            // resolution took effect.
            Assert.All(frames, frame => Assert.Equal(new[] { 320 * 240 * 2, frame[1], 320, 240 }, frame));
            // Frame counters run 1, 2, 3 … with no gap for as many frames as were kept.
            Assert.Equal(Enumerable.Range(1, frames.Count), frames.Select(frame => frame[1]));
        }

        [Fact]
        public void ConnectReportsLockedAndUnknownCameras()
        {
            Identity locked = FindCameras()["net-2"];
            // A default Identity whose identifier is not in the list.
            Identity unknown = new Identity();
            unknown.DeviceIdentifier = "no-such-camera";
            using (CameraAdapter adapter = new CameraAdapter())
            {
                // A locked camera is refused, and neither failed connect leaves the adapter
                // connected.
                Assert.Equal(CameraError.CameraLocked, adapter.Connect(locked));
                Assert.Equal(CameraError.CameraNotFound, adapter.Connect(unknown));
                Assert.False(adapter.IsConnected());
            }
        }

        [Fact]
        public void BadIndexesRaiseDeviceErrorAndKeepTheIndex()
        {
            Identity identity = FindCameras()["net-1"];
            List<DeviceErrorEventArgs> errors = new List<DeviceErrorEventArgs>();
            using (CameraAdapter adapter = new CameraAdapter())
            {
                adapter.DeviceError += (sender, e) => errors.Add(e);
                adapter.Connect(identity);

                // The two messages come as both forms of the native string: 16 characters or
                // more through its pointer, fewer inline.
                adapter.SetResolutionIndex(identity.Formats.Length);
                // Formats.Length is 2, one past the last index, and 5 is beyond the two listed
                // frame rates.
                adapter.SetFrameRateIndex(5);
                // Both indexes keep 0, their value after connect.
                Assert.Equal(0, adapter.GetResolutionIndex());
                Assert.Equal(0, adapter.GetFrameRateIndex());
            }

            // The messages arrive in call order: the 29-character one from the resolution call,
            // then the 14-character one from the frame rate call.
            Assert.Equal(new[] { "resolution index out of range", "bad frame rate" }, errors.Select(error => error.ErrorMessage));
            Assert.All(errors, error => Assert.NotEqual(0, error.ErrorCode));
        }

        [Fact]
        public void LosingAGrabbingCameraRaisesStreamAndLinkErrors()
        {
            Identity identity = FindCameras()["net-1"];
            ConcurrentQueue<int> frames = new ConcurrentQueue<int>();
            ConcurrentQueue<int> streamErrors = new ConcurrentQueue<int>();
            ConcurrentQueue<int> linkErrors = new ConcurrentQueue<int>();
            using (CameraAdapter adapter = new CameraAdapter())
            {
                adapter.ImageReady += (sender, e) => frames.Enqueue((int)e.FrameCounter);
                adapter.StreamError += (sender, e) => streamErrors.Enqueue(e.ErrorCode);
                adapter.NonRecoverableError += (sender, e) => linkErrors.Enqueue(e.ErrorCode);
                adapter.Connect(identity);
                adapter.StartGrabbing();
                Cameras.Until(() => frames.Count >= 1);

                // Rewriting the list without net-1 removes the camera while it is grabbing.
                Cameras.Write("network net-2 LockedCam 192.0.2.11 00:11:22:33:44:56 640x480 30 locked");
                // Waits for the single NonRecoverableError.
                Cameras.Until(() => linkErrors.Count == 1);

                // The stream error counts once, and the link loss ends both grabbing and the
                // connection without any call from the test.
                Assert.Equal(1, adapter.GetNumStreamingErrors());
                Assert.False(adapter.IsGrabbing());
                Assert.False(adapter.IsConnected());
            }

            // The stand-in reports the lost camera as ENODEV.
            Assert.Equal(new[] { 19 }, streamErrors);
            // The same code reaches both StreamError and NonRecoverableError.
            Assert.Equal(new[] { 19 }, linkErrors);
        }
    }
}
