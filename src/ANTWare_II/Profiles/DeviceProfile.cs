/*
 * Holds the channel profiles and network keys of one device and turns them to and from a
 * DeviceProfile XML element for saving and loading. Keys are written as hyphen-separated hex pairs
 * by BitConverter.ToString, for example 01-A2-FF, and read back by splitting on hyphens. A saved
 * profile therefore reloads with the same key bytes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace ANTWare_II.Profiles
{
    public class DeviceProfile
    {
        //fields to be saved
        public List<ChannelProfile> channelProfiles = new List<ChannelProfile>();
        public List<byte> netNums = new List<byte>();
        public List<byte[]> netKeys = new List<byte[]>(); //netKeys[i] is the key of network netNums[i]

        public DeviceProfile() { }

        public DeviceProfile(XmlNode devProfileElement)
        {
            // Child nodes with any other name are skipped, including comments and text nodes.
            foreach (XmlNode node in devProfileElement.ChildNodes)
            {
                if (node.LocalName.Equals("ChannelProfile"))
                {
                    channelProfiles.Add(new ChannelProfile(node));
                }
                else if (node.LocalName.Equals("NetworkKey"))
                {
                    // A missing or non-numeric netNum attribute makes byte.Parse throw, so the
                    // whole profile load fails.
                    netNums.Add(byte.Parse(((XmlElement)node).GetAttribute("netNum")));
                    string[] keyBytes = node.InnerText.Split('-');
                    byte[] key = new byte[keyBytes.Length];
                    for (int i = 0; i < keyBytes.Length; i++)
                        key[i] = Convert.ToByte(keyBytes[i], 16);
                    netKeys.Add(key);
                }
            }
        }

        public XElement convertToXElement() // for saving
        {
            XElement Dev = new XElement("DeviceProfile");

            foreach (ChannelProfile chProfile in channelProfiles)
                Dev.Add(chProfile.convertToXElement());
            for (int i = 0; i < netNums.Count; i++)
                Dev.Add(new XElement("NetworkKey", new XAttribute("netNum", netNums[i]), BitConverter.ToString(netKeys[i])));

            return Dev;
        }
    }
}
