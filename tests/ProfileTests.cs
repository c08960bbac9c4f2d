/*
 * Checks which groupID WFDBroadcastProfile takes from a profile XML, and when that profile counts
 * as valid.
 */
using Vlc.DotNet.Wpf.Samples;
using Xunit;

namespace Tests
{
    public class ProfileTests
    {
        /// <summary>
        /// Builds a one-group profile around the given device address, with a fixed SSID.
        /// </summary>
        private static string Profile(string address) =>
            "<WFDProfile><groupID><deviceAddress>" + address + "</deviceAddress><SSID>DIRECT-xy</SSID></groupID></WFDProfile>";

        [Fact]
        public void AProfileTakesTheFirstGroupIdWithASsidAndAnAddressOfSixParts()
        {
            var valid = new WFDBroadcastProfile(Profile("0a:1b:2c:3d:4e:5f"));
            Assert.True(valid.Valid);
            Assert.Equal("0a:1b:2c:3d:4e:5f", valid.DeviceAddress);
            Assert.Equal("DIRECT-xy", valid.SSID);

            // An address of five colon-separated parts makes the profile invalid.
            Assert.False(new WFDBroadcastProfile(Profile("0a:1b:2c:3d:4e")).Valid);

            // The first group lacks an address and the second lacks an SSID, so the third group
            // supplies the values.
            var afterIncomplete = new WFDBroadcastProfile("<WFDProfile><groupID><SSID>DIRECT-zz</SSID></groupID>" +
                "<groupID><deviceAddress>0a:1b:2c:3d:4e:60</deviceAddress></groupID>" +
                "<groupID><deviceAddress>0a:1b:2c:3d:4e:5f</deviceAddress><SSID>DIRECT-xy</SSID></groupID></WFDProfile>");
            Assert.True(afterIncomplete.Valid);
            Assert.Equal("0a:1b:2c:3d:4e:5f", afterIncomplete.DeviceAddress);
        }
    }
}
