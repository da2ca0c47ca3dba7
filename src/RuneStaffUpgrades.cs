/*
 * Turns the staff's upgrade tiers into recipe costs. Init binds one config entry per tier.
 * Resolve, which needs the item prefabs to exist, parses those entries into requirement arrays
 * kept in tier order. While the crafting panel shows the staff, Tick points the staff recipe at
 * the array and station of the quality being crafted. The GetAmount prefix makes just those arrays
 * cost their flat amount. Init must come before Resolve, and Resolve before BaseRequirements or
 * Tick can find anything.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;

namespace RuneTraps
{
    // The staff's qualities are tiers: 1 is the base craft at the forge, 2 to 7 one biome each. Each
    // tier's items are one config entry; each quality above 1 adds 25% rune potency.
    internal static class RuneStaffUpgrades
    {
        /// <summary>
        /// Tiers are added in quality order, so tier q sits at index q - 1.
        /// </summary>
        public static readonly List<UpgradeTier> Tiers = new List<UpgradeTier>();
        // Each tier's requirements, in tier order; GetAmount charges these in full at their tier.
        private static readonly List<Piece.Requirement[]> Requirements = new List<Piece.Requirement[]>();
        /// <summary>
        /// Holds the exact requirement objects Resolve built. The prefix touches only these, so
        /// every other recipe keeps the game's pricing.
        /// </summary>
        private static readonly HashSet<Piece.Requirement> Ours = new HashSet<Piece.Requirement>();

        public static void Init(ConfigFile cfg)
        {
            // Cleared so that a second Init does not append seven more tiers.
            Tiers.Clear();
            Add(cfg, 1, "Base", "Base", false, "FineWood:10, Bronze:6, SurtlingCore:4");
            Add(cfg, 2, "Pantano", "Pântano", false, "ElderBark:10, Iron:8, Guck:6");
            Add(cfg, 3, "Montanhas", "Montanhas", false, "Silver:10, Obsidian:8, FreezeGland:6");
            Add(cfg, 4, "Planicies", "Planícies", false, "BlackMetal:10, LinenThread:8, Needle:6");
            Add(cfg, 5, "TerrasNebulosas", "Terras Nebulosas", true, "Eitr:10, BlackCore:2, Carapace:8");
            Add(cfg, 6, "TerrasDasCinzas", "Terras das Cinzas", true, "FlametalNew:10, CharredBone:8, MoltenCore:2");
            Add(cfg, 7, "ExtremoNorte", "Extremo Norte", true, "Crystal:12, FreezeGland:10, WolfPelt:8");
        }

        private static void Add(ConfigFile cfg, int quality, string id, string name, bool galdr, string items)
        {
            string station = galdr ? "na Mesa de Galdr" : "na Forja";
            Tiers.Add(new UpgradeTier
            {
                Quality = quality, Id = id, DisplayName = name, Galdr = galdr, DefaultItems = items,
                Items = cfg.Bind("4 - Upgrades", id, items, new ConfigDescription(
                    $"Itens do nível {quality} ({name}, {station}), no formato Prefab:Quantidade separados por vírgula.",
                    null, new ConfigurationManagerAttributes()))
            });
        }

        public static float Potency(int quality)
        {
            // Quality 1 gives 1.0, quality 4 gives 1.75 and quality 7 gives 2.5.
            return 1f + 0.25f * (quality - 1);
        }

        public static void Resolve()
        {
            // Rebuilt from scratch, so edited config text takes effect and arrays from an earlier
            // run lose their flat pricing.
            Requirements.Clear();
            Ours.Clear();
            foreach (var tier in Tiers)
            {
                tier.Resolved.Clear();
                foreach (var entry in tier.Items.Value.Split(','))
                {
                    // An entry without a colon, such as "Guck", costs 1. Blank entries, such as
                    // one left by a trailing comma, are skipped.
                    var parts = entry.Split(':');
                    string name = parts[0].Trim();
                    if (name.Length == 0) continue;
                    int amount = 1;
                    var prefab = PrefabManager.Instance.GetPrefab(name);
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    // An unknown prefab or a non-numeric amount drops only that entry; the rest of
                    // the tier stays.
                    if (drop == null || (parts.Length > 1 && !int.TryParse(parts[1].Trim(), out amount)))
                    {
                        RuneTrapsPlugin.Log.LogWarning($"Upgrade {tier.DisplayName} (nível {tier.Quality}): '{entry.Trim()}' não é um item válido e ficou de fora. Use o comando runetraps_itens para achar o nome certo.");
                        continue;
                    }
                    tier.Resolved.Add(new UpgradeItem { Prefab = name, Amount = amount, Drop = drop });
                }
                // A tier whose entries were all dropped still adds an empty array, which keeps
                // Requirements aligned with Tiers.
                var reqs = tier.Resolved.ConvertAll(i => new Piece.Requirement { m_resItem = i.Drop, m_amount = i.Amount }).ToArray();
                Ours.UnionWith(reqs);
                Requirements.Add(reqs);
            }
        }

        public static RequirementConfig[] BaseRequirements()
        {
            // The base tier, for the staff's first recipe; it is empty until Resolve has run.
            return Tiers[0].Resolved.ConvertAll(i => new RequirementConfig { Item = i.Prefab, Amount = i.Amount }).ToArray();
        }

        // While the crafting panel shows the staff's recipe, the recipe asks for the tier that the
        // craft gives: 1 for a new staff, the selected staff's quality + 1 for an upgrade.
        public static void Tick()
        {
            if (!InventoryGui.IsVisible()) return;
            var selected = Traverse.Create(InventoryGui.instance).Field("m_selectedRecipe")
                .GetValue<KeyValuePair<Recipe, ItemDrop.ItemData>>();
            var recipe = selected.Key;
            if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData.m_shared.m_name != RuneTrapsPlugin.StaffToken) return;
            int quality = selected.Value == null ? 1 : selected.Value.m_quality + 1;
            // Upgrading a quality 7 staff asks for quality 8, which has no tier, so the recipe is
            // left as it was.
            if (quality > Requirements.Count) return;

            recipe.m_resources = Requirements[quality - 1];
            // Tiers marked Galdr are crafted at the galdr table and the rest at the forge. If the
            // station prefab is not found, the old station stays.
            var station = PrefabManager.Instance.GetPrefab(Tiers[quality - 1].Galdr ? CraftingStations.GaldrTable : CraftingStations.Forge);
            if (station != null)
            {
                recipe.m_craftingStation = station.GetComponent<CraftingStation>();
            }
        }

        public static void ApplyPatches(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount)),
                prefix: new HarmonyMethod(typeof(RuneStaffUpgrades), nameof(GetAmountPrefix)));
        }

        // The game would charge m_amountPerLevel times (quality - 1); a tier's items cost their amount.
        private static bool GetAmountPrefix(Piece.Requirement __instance, ref int __result)
        {
            // Returning true lets the game's own GetAmount run.
            if (!Ours.Contains(__instance)) return true;
            __result = __instance.m_amount;
            return false;
        }
    }
}
