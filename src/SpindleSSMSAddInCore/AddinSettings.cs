/*
 * Keeps one registration flag in settings.xml inside the folder given to Init. Init must run
 * before Instance or Save is used. The flag reads as false when the file does not exist yet.
 */
using System.IO;
using System.Xml.Linq;

namespace SpindleSSMSAddInCore
{
    public class AddinSettings
    {
        private static string _file;

        public static AddinSettings Instance { get; private set; }

        public bool IsRegistered { get; set; }

        public static void Init(string folder)
        {
            _file = Path.Combine(folder, "settings.xml");
            Instance = new AddinSettings { IsRegistered = File.Exists(_file) && (bool)XElement.Load(_file).Element("IsRegistered") };
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            new XElement("Settings", new XElement("IsRegistered", IsRegistered)).Save(_file);
        }
    }
}
