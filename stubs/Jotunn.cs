// Small working replacement for Jotunn, which is not served: the prefab, piece, sync and render
// managers the plug-in calls, written from their callers here. The host raises the events that Jotunn
// raises in the game (InvokeOnPrefabsRegistered, InvokeOnPiecesRegistered, ReceiveConfigValue). The
// renderer is not rebuilt: Render returns a blank icon.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Entities;
using UnityEngine;

public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } = enforceModOnClients;
        public VersionStrictness EnforceSameVersion { get; } = enforceSameVersion;
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab;
        public BepInPlugin SourceMod;
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnPrefabsRegistered;
        private GameObject holder;
        private Dictionary<string, CustomPrefab> Prefabs { get; } = new();

        /// <summary>
        /// A copy kept under an inactive holder, so nothing on it wakes.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!holder)
            {
                holder = new GameObject("_JotunnPrefabContainer");
                holder.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, holder.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>
        /// Records the prefab with the plug-in whose assembly called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddPrefab(GameObject prefab)
        {
            Assembly caller = Assembly.GetCallingAssembly();
            Prefabs[prefab.name] = new CustomPrefab
            {
                Prefab = prefab,
                SourceMod = Chainloader.PluginInfos.Values.FirstOrDefault(p => p.Instance.GetType().Assembly == caller)?.Metadata
            };
        }

        public GameObject GetPrefab(string name) =>
            Prefabs.TryGetValue(name, out CustomPrefab custom) ? custom.Prefab : ZNetScene.instance?.GetPrefab(name);

        public void RegisterToZNetScene(GameObject prefab)
        {
            if (ZNetScene.instance && !ZNetScene.instance.GetPrefab(prefab.name)) ZNetScene.instance.m_prefabs.Add(prefab);
        }

        /// <summary>
        /// Once ZNetScene wakes: custom prefabs join it, then listeners hear of it.
        /// </summary>
        public void InvokeOnPrefabsRegistered()
        {
            foreach (CustomPrefab custom in Prefabs.Values) RegisterToZNetScene(custom.Prefab);
            OnPrefabsRegistered?.Invoke();
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();
        public static event Action OnPiecesRegistered;
        public readonly Dictionary<string, Piece.PieceCategory> PieceCategories = new();

        /// <summary>
        /// Each new name gets the next value after Valheim's categories; a known name its own again.
        /// </summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!PieceCategories.TryGetValue(name, out Piece.PieceCategory category))
                PieceCategories[name] = category = Piece.PieceCategory.Max + PieceCategories.Count;
            return category;
        }

        public void InvokeOnPiecesRegistered() => OnPiecesRegistered?.Invoke();
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs { }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new();
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// A value sent by the server: only admin-only entries take it, then listeners hear of it.
        /// </summary>
        public bool ReceiveConfigValue(string key, string value)
        {
            ConfigEntryBase entry = Chainloader.PluginInfos.Values.SelectMany(p => p.Instance.Config.Entries).FirstOrDefault(e =>
                e.Key == key && e.Description?.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true) == true);
            if (entry == null) return false;
            entry.SetSerializedValue(value);
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs());
            return true;
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public Sprite Render(RenderRequest request) => new() { name = request.Target.name };

        public class RenderRequest(GameObject target)
        {
            public GameObject Target { get; } = target;
            public Quaternion Rotation;
            public bool UseCache;
        }
    }
}
