// Plain stand-in for the BepInEx mod loader's own start (BepInEx.Bootstrap), written for the host:
// given an assembly, it adds each [BepInPlugin] BaseUnityPlugin type to one manager GameObject that
// is kept across scenes, so each plug-in's Awake runs as it does under the loader.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static GameObject ManagerObject { get; private set; }

        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            MethodInfo addComponent = typeof(GameObject).GetMethod(nameof(GameObject.AddComponent), Type.EmptyTypes);
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                try
                {
                    plugins.Add((BaseUnityPlugin)addComponent.MakeGenericMethod(type).Invoke(ManagerObject, null));
                    Log.LogInfo("Loaded plug-in " + type.GetCustomAttribute<BepInPlugin>().Name);
                }
                catch (TargetInvocationException ex)
                {
                    Log.LogError("Could not load " + type.FullName + ": " + ex.InnerException);
                }
            }
            return plugins;
        }
    }
}
