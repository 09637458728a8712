using LorlaVel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorlaVel.Tests
{
    public class IpConfigTests
    {
        [Fact]
        public void NeverConnectedReportsNotConnected()
        {
            using (IpConfig config = new IpConfig())
            {
                Assert.False(config.IsConnected());
                Assert.False(config.IsSetDhcpSupported);
                Assert.False(config.IsDhcpEnabled);
                Assert.Equal(CameraError.CameraNotConnected, config.EnableDhcp());
            }
        }
    }
}
