/*
 * Tests IpConfig before any connect, after a successful connect with DHCP enabled, and on cameras
 * that are locked, USB, without DHCP support, or removed from the list while connected. The list
 * flag dhcp makes IsSetDhcpSupported true, locked makes Connect return CameraLocked, and a USB
 * camera cannot connect. The assembly attribute turns off parallel runs, because every test
 * rewrites the single cameras.txt.
 */
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorlaVel.Tests
{
    public class IpConfigTests
    {
        [Fact]
        public void NeverConnectedReportsNotConnected()
        {
            // Without Connect every query is false, and EnableDhcp returns CameraNotConnected
            // instead of failing.
            using (IpConfig config = new IpConfig())
            {
                Assert.False(config.IsConnected());
                Assert.False(config.IsSetDhcpSupported);
                Assert.False(config.IsDhcpEnabled);
                Assert.Equal(CameraError.CameraNotConnected, config.EnableDhcp());
            }
        }

        private static IDictionary<string, Identity> FindCameras()
        {
            Cameras.Write(
                "network net-1 DhcpCam 192.0.2.10 00:11:22:33:44:55 640x480 30 dhcp",
                "network net-2 FixedCam 192.0.2.11 00:11:22:33:44:56 640x480 30 -",
                "network net-3 LockedCam 192.0.2.12 00:11:22:33:44:57 640x480 30 dhcp,locked",
                "usb usb-1 UsbCam - - 640x480 30 dhcp");
            return Cameras.Find(4);
        }

        [Fact]
        public void EnablesDhcpOnANetworkCameraThatSupportsIt()
        {
            Identity identity = FindCameras()["net-1"];
            using (IpConfig config = new IpConfig())
            {
                Assert.Equal(CameraError.ConnectionNoError, config.Connect(identity));
                Assert.True(config.IsConnected());
                Assert.True(config.IsSetDhcpSupported);
                // A supporting camera starts with DHCP off; IsDhcpEnabled turns true only after
                // EnableDhcp succeeds.
                Assert.False(config.IsDhcpEnabled);
                Assert.Equal(CameraError.ConnectionNoError, config.EnableDhcp());
                Assert.True(config.IsDhcpEnabled);

                config.Disconnect();
                // After Disconnect, EnableDhcp gives the same result as on a config that never
                // connected.
                Assert.Equal(CameraError.CameraNotConnected, config.EnableDhcp());
            }
        }

        [Fact]
        public void ReportsWhatCannotBeConnectedOrSet()
        {
            IDictionary<string, Identity> cameras = FindCameras();
            using (IpConfig config = new IpConfig())
            {
                Assert.Equal(CameraError.CameraLocked, config.Connect(cameras["net-3"]));
                // The USB camera fails with ConnectionFailed even though its flags include dhcp.
                Assert.Equal(CameraError.ConnectionFailed, config.Connect(cameras["usb-1"]));
                // The same config still connects after two failed attempts.
                Assert.Equal(CameraError.ConnectionNoError, config.Connect(cameras["net-2"]));
                Assert.False(config.IsSetDhcpSupported);
                // Without the dhcp flag, EnableDhcp returns UnkownError.
                Assert.Equal(CameraError.UnkownError, config.EnableDhcp());

                Cameras.Write("network net-1 DhcpCam 192.0.2.10 00:11:22:33:44:55 640x480 30 dhcp");
                // Checked right after the write, without Cameras.Until: removing net-2 from the
                // list drops the connection immediately.
                Assert.False(config.IsConnected());
            }
        }
    }
}
