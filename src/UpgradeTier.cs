using System.Collections.Generic;
using BepInEx.Configuration;

namespace RuneTraps
{
    // One step of an upgrade chain and the items it requires.
    internal class UpgradeTier
    {
        public int Quality;
        public string Id;
        public string DisplayName;
        public bool Galdr;
        public string DefaultItems;
        public ConfigEntry<string> Items;
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<UpgradeItem> Resolved = new List<UpgradeItem>();
    }

    internal class UpgradeItem
    {
        public string Prefab;
        public int Amount;
        public ItemDrop Drop;
    }
}
