/*
 * Saves and loads lists of device profiles in an XML file whose root is MultiDeviceProfile. The
 * no-argument pair always uses a fixed file name joined directly onto MainWindow.userDirectory, so
 * that path needs a trailing separator. On save, each device panel supplies its profile through
 * getProfile().convertToXElement(). On load, every DeviceProfile element in the document becomes a
 * DeviceProfile object, and a missing file or zero profiles raises an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml;

namespace ANTWare_II.Profiles
{
    public static class MultiDeviceProfile
    {
        private static String lastDeviceProfilesFileURL = MainWindow.userDirectory + "ANTWareII_LastDeviceProfiles.xml"; // this is a class variable. Used to save device profile to a file.

        public static void saveMultiDeviceProfile(List<ANT_DevicePanel> devicesToSave)
        {
            saveMultiDeviceProfileToFile(lastDeviceProfilesFileURL, devicesToSave); //give it the file name
        }

        public static List<DeviceProfile> loadMultiDeviceProfile()
        {
            return loadMultiDeviceProfileFromFile(lastDeviceProfilesFileURL);
        }

        public static void saveMultiDeviceProfileToFile(String filePath, List<ANT_DevicePanel> devicesToSave)
        {
            if (File.Exists(filePath)) File.Delete(filePath);

            // The root starts with a timestamp comment, and each device's element is appended
            // after it in list order.
            XElement MultiProfile = new XElement("MultiDeviceProfile", new XComment("ANTWare_II Multi Device Profile - Created:" + DateTime.Now.ToString()));
            foreach (ANT_DevicePanel device in devicesToSave)
                MultiProfile.Add(device.getProfile().convertToXElement());

            MultiProfile.Save(filePath);
        }

        public static List<DeviceProfile> loadMultiDeviceProfileFromFile(String filePath)
        {
            // Checked first so a missing file gets this message instead of the parser's.
            if(!File.Exists(filePath))
                throw new Exception("File does not exist");
            
            List<DeviceProfile> loadedProfiles = new List<DeviceProfile>();

            XmlDocument fileXml = new XmlDocument();
            fileXml.XmlResolver = null;
            fileXml.Load(filePath);

            // "//" matches DeviceProfile elements at any depth, not only as children of the root.
            XmlNodeList nodeList = fileXml.SelectNodes("//DeviceProfile");
            if (nodeList.Count == 0)
                throw new Exception("No Device Profiles found in file");

            foreach (XmlNode deviceProfile in nodeList)
                loadedProfiles.Add(new DeviceProfile(deviceProfile));

            return loadedProfiles;
        }
    }
}
