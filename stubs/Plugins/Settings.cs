// Stand-in for Plugin.Settings: a key/value store kept in Settings.json in the app's data folder.
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        T GetValueOrDefault<T>(string key, T defaultValue);
        bool AddOrUpdateValue<T>(string key, T value);
        void Remove(string key);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        static readonly ISettings current = new SettingsImplementation();

        public static ISettings Current => current;
    }

    public class SettingsImplementation : ISettings
    {
        readonly object gate = new object();
        string loadedFile;
        JObject values;

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            lock (gate)
            {
                Load();
                return values.TryGetValue(key, out JToken value) ? value.ToObject<T>() : defaultValue;
            }
        }

        public bool AddOrUpdateValue<T>(string key, T value)
        {
            lock (gate)
            {
                Load();
                // as the plugin does, a null value removes the key
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = JToken.FromObject(value);
                Save();
                return true;
            }
        }

        public void Remove(string key)
        {
            lock (gate)
            {
                Load();
                if (values.Remove(key))
                    Save();
            }
        }

        // Reads the file at first use, and again whenever the data folder has changed (another start, another HOME).
        void Load()
        {
            var folder = Xamarin.Forms.Application.DataFolder
                ?? Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".local", "share", "SceneSet");
            // The values are kept as JSON in Settings.json under the data folder, whereas the real
            // plugin on Android keeps them in the app's SharedPreferences.
            var file = Path.Combine(folder, "Settings.json");
            if (file == loadedFile)
                return;
            loadedFile = file;
            values = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(loadedFile));
            File.WriteAllText(loadedFile, values.ToString());
        }
    }
}
