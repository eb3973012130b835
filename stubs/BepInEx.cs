// Stand-in for the BepInEx plugin loader (BepInEx, BepInEx.Configuration): the plugin base with its
// logger and an in-memory config file, and the attributes that describe a plugin.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is ignored here; the BepInEx attribute parses it into a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + sourceName + "] " + data);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(info.GUID + ".cfg");
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        /// <summary>
        /// Entries live only in memory here; the BepInEx ConfigFile loads and saves the file at
        /// configPath.
        /// </summary>
        public ConfigFile(string configPath) => ConfigFilePath = configPath;

        public string ConfigFilePath { get; }

        /// <summary>
        /// Binding a section and key again returns the entry bound first.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!entries.TryGetValue((section, key), out object entry))
                entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue, configDescription);
            return (ConfigEntry<T>)entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigDescription description;
        private T value;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            this.description = description;
            Value = defaultValue;
        }

        public T Value
        {
            get => value;
            set => this.value = description?.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value);
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => AcceptableValues = acceptableValues;

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}
