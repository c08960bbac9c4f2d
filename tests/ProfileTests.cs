using Vlc.DotNet.Wpf.Samples;
using Xunit;

namespace Tests
{
    public class ProfileTests
    {
        private static string Profile(string address) =>
            "<WFDProfile><groupID><deviceAddress>" + address + "</deviceAddress><SSID>DIRECT-xy</SSID></groupID></WFDProfile>";

        [Fact]
        public void AProfileIsValidWithAnAddressOfSixParts()
        {
            var valid = new WFDBroadcastProfile(Profile("0a:1b:2c:3d:4e:5f"));
            Assert.True(valid.Valid);
            Assert.Equal("0a:1b:2c:3d:4e:5f", valid.DeviceAddress);
            Assert.Equal("DIRECT-xy", valid.SSID);

            Assert.False(new WFDBroadcastProfile(Profile("0a:1b:2c:3d:4e")).Valid);
        }
    }
}
