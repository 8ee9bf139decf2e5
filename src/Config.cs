using System;
using System.IO;
using System.Xml.Serialization;

namespace FileSearch
{
    // CLASS: Config
    // PURPOSE: the user's settings, kept in a plain xml file the user can edit
    public class Config
    {
        public string drives = "";  //the drive list as SearchEngine.DrivesToString writes it ("C:;D:;")
        private string fileName;    //the file the settings were loaded from and are saved to

        // FUNCTION: Config.Load
        // PURPOSE: reads the settings from {fileName}, or gives the defaults when it does not exist
        public static Config Load(string fileName)
        {
            Config config = new Config();
            if (File.Exists(fileName)) {
                using (Stream stream = File.OpenRead(fileName))
                    config = (Config)new XmlSerializer(typeof(Config)).Deserialize(stream);
            }
            config.fileName = fileName;
            return config;
        }
        // FUNCTION: Config.Save
        // PURPOSE: writes the settings back to the file they were loaded from
        public void Save()
        {
            using (Stream stream = File.Create(fileName))
                new XmlSerializer(typeof(Config)).Serialize(stream, this);
        }
    }
}
