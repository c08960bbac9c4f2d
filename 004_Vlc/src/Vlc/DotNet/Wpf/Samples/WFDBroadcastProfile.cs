/*
 * Parses a Wi-Fi Direct profile XML string into a device address and an SSID. The constructor
 * stores the text and sets Valid from DecodeProfile, which takes the first groupID element with a
 * non-empty SSID and a non-empty deviceAddress of six colon-separated parts.
 */
using System;
using System.Xml;

namespace Vlc.DotNet.Wpf.Samples
{
    public  class WFDBroadcastProfile
    {
        public string Profile;

        public string DeviceAddress;

        public string SSID;

        public bool Valid;

        /// <summary>
        /// Initializes a new instance of the <see cref="WFDBroadcastProfile"/> class.
        /// </summary>
        public WFDBroadcastProfile(string profile)
        {
            this.Profile = profile;
            this.Valid = DecodeProfile();
        }

        public bool DecodeProfile()
        {
            var ret = false;
            if (!string.IsNullOrEmpty(Profile))
            {
                var keyDevAddr = "deviceAddress";
                var keySSID = "SSID";
                var key = "groupID";
                var xmlDocument = new XmlDocument();
                // With no resolver, the parser does not fetch external DTDs or entities that the
                // profile names.
                xmlDocument.XmlResolver = null;
                // Malformed XML throws XmlException out of DecodeProfile and the constructor.
                xmlDocument.LoadXml(Profile);
                foreach (XmlNode item in xmlDocument.GetElementsByTagName(key))
                {
                    // A groupID without a deviceAddress or SSID child is skipped like an empty one.
                    var address = item[keyDevAddr]?.InnerText;
                    if (string.IsNullOrEmpty(address))
                    {
                        continue;
                    }
                    var ssid = item[keySSID]?.InnerText;
                    if (string.IsNullOrEmpty(ssid))
                    {
                        continue;
                    }

                    // E.g. "aa:bb:cc:dd:ee:ff" splits into six parts and passes;
                    // "aa-bb-cc-dd-ee-ff" is one part and is skipped.
                    if (address.Split(':').Length != 6)
                    {
                        continue;
                    }

                    DeviceAddress = address;
                    SSID = ssid;
                    ret = true;
                    break;
                }
            }
            // False for a null or empty Profile or when no groupID passes; DeviceAddress and SSID
            // are set only on success.
            return ret;
        }
    }
}
