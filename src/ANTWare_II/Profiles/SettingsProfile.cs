/*
 * Holds the program's preferences as public fields whose initial values are the defaults, and
 * reads and writes them as a fixed XML file under MainWindow.userDirectory. Each setting is its
 * own element under Settings, with the value in an attribute named after its type ("bool" or
 * "int"). loadSavedSettings returns defaults when the file is absent. Adding a setting means
 * adding a field and matching steps in both loadSettingsFromFile and saveSettingsToFile.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;

namespace ANTWare_II.Profiles
{
    //Purpose: to save / load program's settings 
    public class SettingsProfile
    {
        /// <summary>
        /// Saved as the underlying int, so these values must stay fixed for old files to load, for
        /// example ToTextbox is written as "-1".
        /// </summary>
        public enum feedbackLimits { NoLimits = -2, ToTextbox = -1, LimitBufTo50000 = 50000 }

        private static String settingsFileURL = MainWindow.userDirectory + "ANTWareII_Preferences.xml";

        //The following fields are all the settings to be saved.
        public Boolean autoOpenEnabled = true;
        public Boolean autoResetEnabled = true;
        public feedbackLimits limitFeedbackDisplay = feedbackLimits.NoLimits;
        public Boolean expandersOpenByDefault = false;
        public Boolean saveNload_LastDeviceProfiles = false;        
        //SettingsProfile() will have default field values


        public static SettingsProfile loadSavedSettings()
        {
            // A missing file gives a fresh object holding every default.
            if (!File.Exists(settingsFileURL)) //if preferences file does not exit, return some default settings
                return new SettingsProfile();
            return loadSettingsFromFile(settingsFileURL);
        }

        public static void saveSettings(SettingsProfile settingsToSave)
        {
            saveSettingsToFile(settingsFileURL, settingsToSave);
        }

        private static SettingsProfile loadSettingsFromFile(string filePath)
        {
            XmlDocument settingsFile = new XmlDocument();
            // Stops the document from resolving external resources while loading.
            settingsFile.XmlResolver = null;
            settingsFile.Load(filePath);

            // Starts from defaults, but each setting below is required: a missing element leaves
            // node[0] null and GetAttribute then throws, and a missing attribute gives "", which
            // Convert.ToBoolean rejects.
            SettingsProfile settings = new SettingsProfile();

            XmlNodeList node = settingsFile.GetElementsByTagName("autoOpenEnabled");
            // Convert.ToBoolean accepts "True" and "False" without regard to case, which matches
            // what bool.ToString writes.
            settings.autoOpenEnabled = Convert.ToBoolean(((XmlElement)node[0]).GetAttribute("bool"));

            node = settingsFile.GetElementsByTagName("autoResetEnabled");
            settings.autoResetEnabled = Convert.ToBoolean(((XmlElement)node[0]).GetAttribute("bool"));

            node = settingsFile.GetElementsByTagName("limitFeedbackDisplay");
            // The cast does not check the value, so "7" loads as (feedbackLimits)7, which matches
            // neither radio option in the settings window.
            settings.limitFeedbackDisplay = (feedbackLimits)int.Parse(((XmlElement)node[0]).GetAttribute("int"));

            node = settingsFile.GetElementsByTagName("expandersOpenByDefault");
            settings.expandersOpenByDefault = Convert.ToBoolean(((XmlElement)node[0]).GetAttribute("bool"));

            node = settingsFile.GetElementsByTagName("saveNload_LastDeviceProfiles");
            settings.saveNload_LastDeviceProfiles = Convert.ToBoolean(((XmlElement)node[0]).GetAttribute("bool"));

            return settings;
        }

        private static void saveSettingsToFile(string filePath, SettingsProfile settingsToSave)
        {
            // Any existing file is deleted before the new content is written.
            if (File.Exists(filePath)) File.Delete(filePath);

            // Uses ASCII encoding, which is enough for the "True", "False" and integer values
            // written here.
            XmlTextWriter xmlWriter = new XmlTextWriter(filePath, Encoding.ASCII);
            xmlWriter.Formatting = Formatting.Indented;
            // The argument true writes standalone="yes" in the XML declaration.
            xmlWriter.WriteStartDocument(true);
            xmlWriter.WriteComment("ANTWare_II Preferences File");
            xmlWriter.WriteStartElement("Settings");

            xmlWriter.WriteStartElement("autoOpenEnabled");
            xmlWriter.WriteAttributeString("bool", settingsToSave.autoOpenEnabled.ToString());
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("autoResetEnabled");
            xmlWriter.WriteAttributeString("bool", settingsToSave.autoResetEnabled.ToString());
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("limitFeedbackDisplay");
            xmlWriter.WriteAttributeString("int", ((int)settingsToSave.limitFeedbackDisplay).ToString()); //cast enum to int
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("expandersOpenByDefault");
            xmlWriter.WriteAttributeString("bool", settingsToSave.expandersOpenByDefault.ToString());
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("saveNload_LastDeviceProfiles");
            xmlWriter.WriteAttributeString("bool", settingsToSave.saveNload_LastDeviceProfiles.ToString());
            xmlWriter.WriteEndElement();

            // WriteEndDocument closes the still-open Settings element, and Close flushes the file.
            xmlWriter.WriteEndDocument();
            xmlWriter.Close();
        }

    }

}
