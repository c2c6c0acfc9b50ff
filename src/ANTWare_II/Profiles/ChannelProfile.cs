/*
 * Holds one ANT channel's configuration as public fields whose initializers are the defaults, and
 * saves and loads it as XML by reflection. convertToXElement writes one element per public field,
 * named after that field. The XmlNode constructor reads each child element back by name, parsing
 * enums with Enum.Parse and other types with Convert.ChangeType. Since field names are the element
 * names, renaming a field stops existing files from loading.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Xml.Linq;
using System.Reflection;
using ANT_Managed_Library;


namespace ANTWare_II.Profiles
{
    public class ChannelProfile
    {
        //fields to be saved
        public ANT_ReferenceLibrary.ChannelType channelType = ANT_ReferenceLibrary.ChannelType.BASE_Master_Transmit_0x10 | ANT_ReferenceLibrary.ChannelType.ADV_Shared_0x20;
        /// <summary>
        /// default() gives the zero value of the enum.
        /// </summary>
        public ANT_ReferenceLibrary.ChannelTypeExtended channelTypeExt = default(ANT_ReferenceLibrary.ChannelTypeExtended);
        public byte networkNum = 0;

        public ushort deviceNumber = 0;
        public bool pairingOn = false;
        public byte deviceType = 0x03;
        public byte transmissionType = 0x03;

        public ushort msgPeriod = 8192;
        public byte radioFreq = 66;
        public ANT_ReferenceLibrary.TransmitPower chTxPower = ANT_ReferenceLibrary.TransmitPower.RADIO_TX_POWER_0DB_0x03;
        public byte searchTimeout = 10;
        public byte lowPriSearchTimeout = 2;

        /// <summary>
        /// Uses device capabilities to set appropriate values for low priority search
        /// </summary>
        /// <param name="devCapabilities">DeviceCapabilities object from ANT library</param>
        public ChannelProfile(ANT_DeviceCapabilities devCapabilities)
        {
            // Only devices without low-priority search get 12 in place of the default 10.
            if (!devCapabilities.lowPrioritySearch) //set default high priority search number if device doesn't support low pri
                searchTimeout = 12;
        }

        public ChannelProfile() { }

        /// <summary>
        /// An element whose name matches no public field makes GetField return null, and loading
        /// fails with an exception. The type attribute written on save is not read here, because
        /// the type comes from the field itself.
        /// </summary>
        public ChannelProfile(XmlNode chProfileElement)
        {
                XmlNodeList nodelist = chProfileElement.ChildNodes;
                FieldInfo fi;
                foreach (XmlNode node in nodelist)
                {
                    fi = typeof(ChannelProfile).GetField(node.LocalName);
                    // Enum types have Enum as their base type. Enum.Parse reads back what ToString
                    // wrote, whether that is a name, a comma-joined list or a number.
                    if (fi.FieldType.BaseType == typeof(Enum))
                        fi.SetValue(this, Enum.Parse(fi.FieldType, node.FirstChild.Value));
                    else
                        fi.SetValue(this, Convert.ChangeType(node.FirstChild.Value, fi.FieldType));
                }
        }

        public XElement convertToXElement() // for saving
        {
            XElement Ch = new XElement("ChannelProfile");
            // GetFields with no arguments returns only public instance and static fields, so each
            // of them is saved.
            FieldInfo[] fields = typeof(ChannelProfile).GetFields();

            foreach (FieldInfo field in fields)
                Ch.Add( new XElement(field.Name, new XAttribute("type", field.FieldType), field.GetValue(this)));

            return Ch;
        }

        public static ChannelProfile loadChProfileFile(string filePath)
        {
            XmlDocument profileXml = new XmlDocument();
            // Stops the document from resolving external resources while loading.
            profileXml.XmlResolver = null;
            profileXml.Load(filePath);

            // The last child is checked because the creation comment comes before the
            // ChannelProfile element.
            if (!profileXml.DocumentElement.LocalName.Equals("SingleChannelProfile") ||
                !profileXml.DocumentElement.LastChild.LocalName.Equals("ChannelProfile"))
                throw new Exception("Not a valid single channel profile file");

            return new ChannelProfile(profileXml.DocumentElement.LastChild);
        }

        public void saveChProfileFile(string filePath)
        {
            // Any existing file is deleted before the new content is written.
            if (File.Exists(filePath)) File.Delete(filePath);

            XElement fileElement = new XElement("SingleChannelProfile", new XComment("ANTWare_II Single Channel Profile - Created:" + DateTime.Now.ToString()),
                                                this.convertToXElement());
            fileElement.Save(filePath);
        }
    }
}
