/*
 * Describes each rune element as a RuneKind record and builds the fixed table of five in
 * RuneKinds.Init. Init also binds seven float config entries per kind, under a section named from
 * the kind's Id. The Def fields carry the code defaults handed to Bind, while the ConfigEntry
 * fields carry the values read from the config file, which may differ from them. Texture is filled
 * later by RuneArt.LoadAll.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RuneTraps
{
    // One of the five rune elements. Index: 0 Fire, 1 Frost, 2 Lightning, 3 Poison, 4 Explosive.
    internal class RuneKind
    {
        /// <summary>
        /// Equals the kind's position in RuneKinds.All, because Init passes 0 to 4 in array order.
        /// </summary>
        public int Index;
        public string Id;            // id ("Fogo", "Gelo", ...), also names the config section
        public string Resource;      // PNG name inside the DLL
        public string Token;         // localization key for the display name
        public Color LightColor;     // glow/dust color

        /// <summary>
        /// Only used as the default values passed to Bind; later changes in the config file do not
        /// touch them.
        /// </summary>
        public float DefFire, DefFrost, DefLightning, DefPoison, DefBlunt;
        public float DefRadius, DefPush;

        public ConfigEntry<float> Fire, Frost, Lightning, Poison, Blunt, Radius, Push;

        /// <summary>
        /// Null until RuneArt.LoadAll runs, after which it holds either the embedded art or the
        /// drawn ring.
        /// </summary>
        public Texture2D Texture;    // loaded art
    }

    internal static class RuneKinds
    {
        /// <summary>
        /// Null until Init runs.
        /// </summary>
        public static RuneKind[] All;

        public static RuneKind Get(int index)
        {
            if (All == null || All.Length == 0)
            {
                return null;
            }
            // Out-of-range indexes are clamped rather than rejected: -3 gives Fire and 9 gives
            // Explosive. Before Init, or with an empty table, the result is null.
            return All[Mathf.Clamp(index, 0, All.Length - 1)];
        }

        public static void Init(ConfigFile cfg)
        {
            // Explosive is the only kind that departs from Make's radius 4 and push 30, using 6
            // and 70. It is also the only kind with two damage types.
            All = new[]
            {
                Make(0, "Fogo", "runa_de_fogo", "$rune_fire", new Color(1.00f, 0.80f, 0.15f),
                     60f, 0, 0, 0, 0, 4f, 30f),
                Make(1, "Gelo", "runa_de_gelo", "$rune_frost", new Color(0.20f, 1.00f, 0.90f),
                     0, 55f, 0, 0, 0, 4f, 30f),
                Make(2, "Raio", "runa_de_raio", "$rune_lightning", new Color(0.70f, 0.30f, 1.00f),
                     0, 0, 65f, 0, 0, 4f, 30f),
                Make(3, "Veneno", "runa_de_veneno", "$rune_poison", new Color(0.25f, 1.00f, 0.25f),
                     0, 0, 0, 45f, 0, 4f, 30f),
                Make(4, "Explosiva", "runa_explosiva", "$rune_explosive", new Color(1.00f, 0.15f, 0.10f),
                     60f, 0, 0, 0, 60f, 6f, 70f)
            };

            foreach (var k in All)
            {
                Bind(cfg, k);
            }
        }

        private static RuneKind Make(int index, string id, string resource, string token, Color light,
            float fire = 0, float frost = 0, float lightning = 0, float poison = 0, float blunt = 0,
            float radius = 4f, float push = 30f)
        {
            return new RuneKind
            {
                Index = index, Id = id, Resource = resource, Token = token, LightColor = light,
                DefFire = fire, DefFrost = frost, DefLightning = lightning, DefPoison = poison,
                DefBlunt = blunt, DefRadius = radius, DefPush = push
            };
        }

        private static ConfigEntry<float> BindAdmin(ConfigFile cfg, string section, string key, float def, string desc)
        {
            // No acceptable-value range is given, so any float is accepted. Bind returns the
            // stored value when the key already exists in the file, and the default only when it
            // does not.
            return cfg.Bind(section, key, def, new ConfigDescription(desc, null, new ConfigurationManagerAttributes()));
        }

        private static void Bind(ConfigFile cfg, RuneKind k)
        {
            // For example, Id Fogo yields the section 2 - Runa Fogo.
            string section = "2 - Runa " + k.Id;
            k.Fire = BindAdmin(cfg, section, "DanoDeFogo", k.DefFire, "Dano de fogo base.");
            k.Frost = BindAdmin(cfg, section, "DanoDeGelo", k.DefFrost, "Dano de gelo base (também deixa o inimigo lento).");
            k.Lightning = BindAdmin(cfg, section, "DanoDeRaio", k.DefLightning, "Dano de relâmpago base.");
            k.Poison = BindAdmin(cfg, section, "DanoDeVeneno", k.DefPoison, "Dano de veneno base (continua causando dano com o tempo).");
            k.Blunt = BindAdmin(cfg, section, "DanoContundente", k.DefBlunt, "Dano contundente base.");
            k.Radius = BindAdmin(cfg, section, "RaioDaExplosao", k.DefRadius, "Raio (m) do dano quando a runa explode.");
            k.Push = BindAdmin(cfg, section, "ForcaDeEmpurrao", k.DefPush, "Empurrão aplicado aos inimigos atingidos.");
        }
    }
}
