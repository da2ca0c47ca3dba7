/*
 * Gives the staff its own look. Init binds the icon switch, LoadIcons builds one sprite from the
 * embedded art, and ApplyToItem puts it on the staff's shared data when both exist. A GetTooltip
 * postfix appends the rune potency for the item's quality. LoadIcons must run before ApplyToItem,
 * or the base icon stays.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RuneTraps
{
    // The staff's own icon (embedded art) and the rune potency line in its tooltip.
    internal static class RuneStaffVisual
    {
        private const string IconResource = "cajado_icone";

        public static ConfigEntry<bool> UseIcon;
        private static Sprite _icon;

        public static void Init(ConfigFile cfg)
        {
            UseIcon = cfg.Bind("5 - Visual", "UsarIconeNovo", true,
                new ConfigDescription("Usa o ícone novo do cajado. Desligue para voltar ao ícone do cajado base do jogo.", null, new ConfigurationManagerAttributes()));
        }

        public static void LoadIcons()
        {
            var tex = RuneArt.LoadTexture(IconResource);
            if (tex == null)
            {
                RuneTrapsPlugin.Log.LogWarning($"Ícone '{IconResource}.png' não encontrado; o cajado fica com o ícone do cajado base.");
                return;
            }
            // The sprite covers the whole texture, with its pivot at the centre.
            _icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        // Without the switch or the art, the base staff's icons stay.
        public static void ApplyToItem(ItemDrop.ItemData.SharedData shared)
        {
            if (UseIcon.Value && _icon != null)
            {
                shared.m_icons = new[] { _icon };
            }
        }

        public static void ApplyPatches(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(int) }),
                postfix: new HarmonyMethod(typeof(RuneStaffVisual), nameof(TooltipPostfix)));
        }

        private static void TooltipPostfix(ItemDrop.ItemData __instance, ref string __result)
        {
            if (__instance.m_shared == null || __instance.m_shared.m_name != RuneTrapsPlugin.StaffToken) return;
            // Quality 2 shows 125%; the $ token is left for Localization to translate.
            __result += $"\n$item_runestaff_potency: <color=orange>{RuneStaffUpgrades.Potency(__instance.m_quality) * 100f:0}%</color>";
        }
    }
}
