// Stand-in for BepInEx's chainloader, written for this project; it is not BepInEx's code.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Loads a plug-in assembly and adds each of its [BepInPlugin] classes to one manager
    /// GameObject, which runs their Awake at once.
    /// </summary>
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static GameObject ManagerObject { get; private set; }

        public static Assembly LoadAssembly(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.IsAbstract)
                    continue;
                if (ManagerObject == null)
                    ManagerObject = new GameObject("BepInEx_Manager");
                Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                ManagerObject.AddComponent(type);
            }
            return assembly;
        }
    }
}
