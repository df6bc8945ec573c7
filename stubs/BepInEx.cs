// Plain stand-in for the BepInEx loader: the plugin attributes, the plugin base class, its logger and
// its settings, which live in memory.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string guid, string minimumVersion) { }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();
        protected ManualLogSource Logger { get; } = new ManualLogSource();
    }

    public class ManualLogSource
    {
        public void LogInfo(object data) { Console.WriteLine("[Info] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public event EventHandler SettingChanged;

        /// <summary>
        /// Section, key and description are ignored and the entry always starts at the default in
        /// this stub, unlike BepInEx, which saves entries to a config file and loads saved values.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) { return new ConfigEntry<T>(this, defaultValue); }

        internal void Changed(object entry) { SettingChanged?.Invoke(entry, EventArgs.Empty); }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        public T Value
        {
            get { return _value; }
            set { _value = value; _file.Changed(this); }
        }
    }
}
