/*
 * Tests the scanner against the camera list. One test scans with an interface filter and checks
 * the fields of each found Identity. It also checks that removing a camera from the list raises
 * CameraLost. The other test checks that a missing list raises one DeviceError naming the file.
 * The events are gathered in concurrent queues and awaited with Cameras.Until before Stop.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Xunit;

namespace LorlaVel.Tests
{
    public class FLIRScannerTests
    {
        [Fact]
        public void FindsTheListedCamerasOfTheGivenInterfacesAndLosesRemovedOnes()
        {
            // The first line is a header beginning with #; "-" marks an absent ip, mac or flags
            // value.
            Cameras.Write(
                "# interface identifier name ip mac formats framerates flags",
                "network net-1 LabCam 192.0.2.10 00:11:22:33:44:55 640x480,320x240 30,9 dhcp",
                "usb usb-1 UsbCameraWithALongName - - 160x120 9 -",
                "firewire fw-1 FireCam - - 640x480 30 -");
            ConcurrentQueue<Identity> found = new ConcurrentQueue<Identity>();
            ConcurrentQueue<string> lost = new ConcurrentQueue<string>();
            using (FLIRScanner scanner = new FLIRScanner())
            {
                scanner.CameraFound += (sender, e) => found.Enqueue(e.DeviceIdentity);
                scanner.CameraLost += (sender, e) => lost.Enqueue(e.Device);
                // Firewire is not in the flags, so fw-1 is never reported and found stops at 2.
                scanner.Start(ScanDevicesFlag.Network | ScanDevicesFlag.Usb);
                Cameras.Until(() => found.Count == 2);

                // Only net-1 is left, so usb-1 is the one camera lost.
                Cameras.Write("network net-1 LabCam 192.0.2.10 00:11:22:33:44:55 640x480,320x240 30,9 dhcp");
                Cameras.Until(() => lost.Count == 1);
                scanner.Stop();
            }

            // CameraLost carries the camera's name, not its identifier; this 22-character name
            // takes the pointer form of the native string.
            Assert.Equal(new[] { "UsbCameraWithALongName" }, lost);
            // Sorted because the order of the CameraFound callbacks is not asserted.
            Assert.Equal(new[] { "net-1", "usb-1" }, found.Select(identity => identity.DeviceIdentifier).OrderBy(id => id));
            Identity network = found.Single(identity => identity.DeviceIdentifier == "net-1");
            Assert.Equal("LabCam", network.Name);
            Assert.True(network.IpSettings.IsValid);
            Assert.Equal("192.0.2.10", network.IpSettings.IpAddress);
            Assert.Equal("00:11:22:33:44:55", network.IpSettings.MacAddress);
            // A network camera has valid IP settings and invalid UVC settings; the USB camera
            // below is the reverse.
            Assert.False(network.UvcSettings.IsValid);
            Assert.Equal(2, network.Formats.Length);
            // Formats[1] comes from "320x240": width 320, height 240, Index 1 as its position, and
            // that text as its name.
            Assert.Equal(320, network.Formats[1].Width);
            Assert.Equal(240, network.Formats[1].Height);
            Assert.Equal(1, network.Formats[1].Index);
            Assert.Equal("320x240", network.Formats[1].Name);
            Identity usb = found.Single(identity => identity.DeviceIdentifier == "usb-1");
            Assert.True(usb.UvcSettings.IsValid);
            Assert.False(usb.IpSettings.IsValid);
        }

        [Fact]
        public void AnUnreadableCameraListRaisesDeviceError()
        {
            // With no list file the scan can only report an error.
            File.Delete("cameras.txt");
            ConcurrentQueue<DeviceErrorEventArgs> errors = new ConcurrentQueue<DeviceErrorEventArgs>();
            using (FLIRScanner scanner = new FLIRScanner())
            {
                scanner.DeviceError += (sender, e) => errors.Enqueue(e);
                scanner.Start(ScanDevicesFlag.All);
                Cameras.Until(() => errors.Count == 1);
                scanner.Stop();
            }

            DeviceErrorEventArgs error = errors.Single();
            Assert.NotEqual(0, error.ErrorCode);
            Assert.Contains("cameras.txt", error.ErrorMessage);
        }
    }
}
