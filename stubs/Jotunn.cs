// Stand-in for Jotunn, the Valheim modding library (not served here): the managers and entities that
// RuneTraps and the example host call, working on the Valheim and Unity stand-ins beside this file.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Extensions
{
    // The plug-in imports this namespace; it calls nothing in it.
    public static class ExtensionMethods
    {
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored in this stub; Jotunn uses them to compare mod versions
        /// between client and server when connecting.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
        }
    }
}

namespace Jotunn.Configs
{
    // Prefab names of the vanilla stations.
    public static class CraftingStations
    {
        public const string Forge = "forge";
        public const string GaldrTable = "piece_magetable";
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
    }

    public class ItemConfig
    {
        public string Name, Description, CraftingStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        /// <summary>
        /// fixReference is ignored here; Jotunn uses it to swap mock references on the prefab for
        /// the real vanilla objects.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }

        public GameObject Prefab { get; }
    }

    // An item cloned from a vanilla one, with its name, description and recipe from the config.
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            var prefabs = PrefabManager.Instance;
            ItemPrefab = prefabs.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_shared.m_name = config.Name;
            ItemDrop.m_itemData.m_shared.m_description = config.Description;
            Recipe = new Recipe
            {
                m_item = ItemDrop,
                m_craftingStation = prefabs.GetPrefab(config.CraftingStation).GetComponent<CraftingStation>(),
                m_minStationLevel = config.MinStationLevel,
                m_resources = Array.ConvertAll(config.Requirements, r => new Piece.Requirement
                {
                    m_resItem = prefabs.GetPrefab(r.Item).GetComponent<ItemDrop>(),
                    m_amount = r.Amount,
                    m_amountPerLevel = 0
                })
            };
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; }
    }

    public class CustomLocalization
    {
        public void AddTranslation(ref string language, Dictionary<string, string> words)
        {
            foreach (var word in words)
            {
                Localization.instance.AddWord(language, word.Key, word.Value);
            }
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public virtual string Help => "";
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        // Prefabs wait under an inactive object, so nothing on them wakes up.
        private static readonly GameObject Container = new GameObject("Prefabs");
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        static PrefabManager()
        {
            Container.SetActive(false);
        }

        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        // Stand-in only: the host raises the event once the vanilla prefabs are there.
        public static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // Like a new primitive, it comes with a mesh, a renderer and a collider.
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Container.transform, false);
            if (addZNetView) go.AddComponent<ZNetView>();
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var clone = UnityEngine.Object.Instantiate(GetPrefab(baseName), Container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab prefab) => _prefabs[prefab.Prefab.name] = prefab.Prefab;

        public GameObject GetPrefab(string name) => _prefabs.TryGetValue(name, out var p) ? p : ZNetScene.instance.GetPrefab(name);
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public void AddItem(CustomItem item)
        {
            // Registered at once in this stub; Jotunn holds custom items and adds them to ObjectDB
            // when the game builds it.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(item.ItemPrefab, true));
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            ObjectDB.instance.m_recipes.Add(item.Recipe);
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd) => Console.AddCommand(cmd.Name, cmd.Run);
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => new CustomLocalization();
        public string TryTranslate(string word) => Localization.instance.Localize(word);
    }
}
