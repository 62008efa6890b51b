// Stand-in for Unity's UnityEngine.PlayerPrefs: preferences kept in memory; Save() writes them to the "prefs" file
// in Application.persistentDataPath (Unity's XML layout on Linux), which is read back when the data folder is set.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, object> prefs;
        static Dictionary<string, object> Prefs { get { if (prefs == null) Load(); return prefs; } }
        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs");

        public static int GetInt(string key, int defaultValue = 0) => Prefs.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static void SetInt(string key, int value) => Prefs[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => Prefs.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static void SetFloat(string key, float value) => Prefs[key] = value;

        /// <summary>
        /// Preferences reach the file only through this call, unlike Unity, which also writes them
        /// by itself when the application quits.
        /// </summary>
        public static void Save()
        {
            var root = new XElement("unity_prefs", new XAttribute("version_major", 1), new XAttribute("version_minor", 1));
            foreach (var p in Prefs)
                root.Add(new XElement("pref", new XAttribute("name", p.Key), new XAttribute("type", p.Value is int ? "int" : "float"),
                    p.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : ((int)p.Value).ToString(CultureInfo.InvariantCulture)));
            Directory.CreateDirectory(Application.persistentDataPath);
            new XDocument(root).Save(FilePath);
        }

        // Reads the saved file (if any) in the current data folder, as at application start.
        internal static void Load()
        {
            prefs = new Dictionary<string, object>();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (var e in XDocument.Load(FilePath).Root.Elements("pref"))
                {
                    string name = (string)e.Attribute("name"), type = (string)e.Attribute("type");
                    if (name == null) continue;
                    if (type == "int" && int.TryParse(e.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) prefs[name] = i;
                    else if (type == "float" && float.TryParse(e.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) prefs[name] = f;
                }
            }
            catch (System.Exception e) when (e is IOException || e is System.Xml.XmlException || e is System.UnauthorizedAccessException)
            {
                Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ". " + e.Message);
            }
        }

        internal static void ClearInMemory() => prefs = new Dictionary<string, object>();
    }
}
