/*
 * A BepInEx plugin built on Jotunn adds a staff that places elemental rune traps instead of firing
 * its projectile. Awake binds the config, registers translations, the Harmony patches and a
 * console command, then waits for vanilla prefabs. Once they are available, it loads art and
 * icons, builds the networked rune prefab, and clones a vanilla staff into the new item, in that
 * order. At runtime, AttackPatch catches the staff's projectile attack and hands off to RuneSpell.
 * Update advances the upgrade system every frame and cycles the selected rune kind on a key press
 * while the staff is held.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RuneTraps
{
    // marca as opções como só de Admin no BepInEx ConfigurationManager
    internal class ConfigurationManagerAttributes
    {
        /// <summary>
        /// BindAdmin attaches an instance of this as the config entry's tag; the field is read by
        /// name.
        /// </summary>
        public bool IsAdminOnly = true;
    }

    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class RuneTrapsPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "dorsato.valheim.runetraps";
        public const string PluginName = "RuneTraps";
        public const string PluginVersion = "0.4.0";

        public const string StaffPrefabName = "RuneStaff";
        public const string StaffToken = "$item_runestaff";
        public const string RunePrefabName = "RuneTrap";

        /// <summary>
        /// Static, so RuneTrap and the patches read settings without a plugin reference. They are
        /// null until Awake assigns them.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<int> MaxRunes;
        internal static ConfigEntry<float> Lifetime;
        internal static ConfigEntry<float> ArmDelay;
        internal static ConfigEntry<float> TriggerRadius;
        internal static ConfigEntry<float> EitrCost;
        internal static ConfigEntry<KeyCode> SelectKey;
        /// <summary>
        /// Stored in the config file, so the chosen kind survives restarts. Update cycles it.
        /// </summary>
        internal static ConfigEntry<int> SelectedKind;
        internal static ConfigEntry<bool> UseLight;
        /// <summary>
        /// Only the first upgrade-tick exception is logged, so an error repeating every frame does
        /// not flood the log.
        /// </summary>
        private static bool _tickLogged;

        private void Awake()
        {
            Log = Logger;
            Range = BindAdmin("1 - Magia", "Alcance", 20f, "Distância máxima (m) em que a runa pode ser colocada.");
            MaxRunes = BindAdmin("1 - Magia", "RunasSimultaneas", 3, "Quantas runas suas podem existir ao mesmo tempo. A mais antiga some quando passa do limite.");
            Lifetime = BindAdmin("1 - Magia", "DuracaoSegundos", 60f, "Quanto tempo a runa dura antes de se apagar.");
            ArmDelay = BindAdmin("1 - Magia", "TempoParaArmar", 1f, "Segundos até a runa ficar ativa depois de criada.");
            TriggerRadius = BindAdmin("1 - Magia", "RaioDeAtivacao", 2.5f, "Raio (m) em que um inimigo ativa a runa.");
            EitrCost = BindAdmin("1 - Magia", "CustoDeEitr", 10f, "Eitr gasto a cada runa criada.");
            RuneKinds.Init(Config);
            SelectKey = Config.Bind("3 - Controles", "TeclaTrocarRuna", KeyCode.V,
                "Com o Cajado de Runas equipado, esta tecla troca o tipo de runa (fogo, gelo, raio, veneno, explosiva).");
            SelectedKind = Config.Bind("3 - Controles", "RunaSelecionada", 0,
                "Runa atualmente selecionada (0 = fogo, 1 = gelo, 2 = raio, 3 = veneno, 4 = explosiva).");
            UseLight = Config.Bind("3 - Controles", "UsarLuzNaRuna", false,
                "Liga uma luz colorida sobre cada runa. Desligada por padrão por causa de um bug visual; teste por sua conta.");
            RuneStaffUpgrades.Init(Config);
            RuneStaffVisual.Init(Config);
            RuneStaffModel.Init(Config);

            AddLocalization();
            ApplyPatches();
            CommandManager.Instance.AddConsoleCommand(new ItemSearchCommand());
            // The handler unsubscribes itself, so registration runs only once.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
        }

        private ConfigEntry<T> BindAdmin<T>(string section, string key, T defaultValue, string description)
        {
            return Config.Bind(section, key, defaultValue,
                new ConfigDescription(description, null, new ConfigurationManagerAttributes()));
        }

        // troca de runa enquanto o cajado está na mão
        private void Update()
        {
            // The upgrade tick runs every frame, before and regardless of the player and key
            // checks.
            try { RuneStaffUpgrades.Tick(); }
            catch (System.Exception e)
            {
                if (!_tickLogged) { _tickLogged = true; Log.LogWarning("Erro no sistema de upgrades: " + e.Message); }
            }

            var player = Player.m_localPlayer;
            if (player == null) return;
            // GetKeyDown advances one kind per press, not per held frame.
            if (!Input.GetKeyDown(SelectKey.Value)) return;
            if (InputBlocked()) return;

            var weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared == null) return;
            // The staff is recognised by its shared name token, the same test AttackPatch uses.
            if (weapon.m_shared.m_name != StaffToken) return;

            int count = RuneKinds.All.Length;
            // Wraps around: with a count of 5, index 4 goes back to 0.
            SelectedKind.Value = (SelectedKind.Value + 1) % count;
            var kind = RuneKinds.Get(SelectedKind.Value);
            string label = LocalizationManager.Instance.TryTranslate("$rune_selected")
                + ": " + LocalizationManager.Instance.TryTranslate(kind.Token);
            player.Message(MessageHud.MessageType.Center, label);
        }

        private static bool InputBlocked()
        {
            try
            {
                // Any open chat, console, inventory, menu or text box swallows the key, so typing
                // the key letter in chat does not swap runes.
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (global::Console.IsVisible()) return true;
                if (InventoryGui.IsVisible()) return true;
                if (Menu.IsVisible()) return true;
                if (TextInput.IsVisible()) return true;
            }
            catch (System.Exception) { /* APIs variam entre versões */ }
            return false;
        }

        private void OnVanillaPrefabsAvailable()
        {
            // Unsubscribes before the try, so a failure is not retried on a later event.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            // All steps share one try. An exception stops the remaining ones; for example, a
            // failure in CreateRunePrefab means the staff is never created.
            try
            {
                RuneArt.LoadAll();
                RuneStaffVisual.LoadIcons();
                CreateRunePrefab();
                RuneStaffUpgrades.Resolve();
                CreateStaff();
            }
            catch (System.Exception e)
            {
                Log.LogError("Falha ao registrar a runa/cajado: " + e);
            }
        }

        private void CreateRunePrefab()
        {
            var go = PrefabManager.Instance.CreateEmptyPrefab(RunePrefabName, true);
            var nview = go.GetComponent<ZNetView>();
            // A non-persistent ZDO is not saved with the world, so runes do not survive a reload.
            nview.m_persistent = false;

            var ring = new GameObject("Ring");
            ring.transform.SetParent(go.transform, false);
            // Lays the quad flat on the ground. RuneTrap.Animate rewrites this same base rotation
            // each frame, plus its spin.
            ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // Raised 3 cm so the ring sits just above the ground surface.
            ring.transform.localPosition = new Vector3(0f, 0.03f, 0f);
            var mf = ring.AddComponent<MeshFilter>();
            mf.sharedMesh = RuneArt.GetQuadMesh();
            var mr = ring.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.sharedMaterial = RuneArt.CreateMaterial();

            // a runa é só um círculo: nada de colisor, rigidbody ou modelo extra
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
            {
                // DestroyImmediate so the components are gone before the prefab is registered and
                // cloned. RuneTrap still runs its own pass on each spawned instance.
                Object.DestroyImmediate(col);
            }
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r.transform != ring.transform) Object.DestroyImmediate(r);
            }
            foreach (var f in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.transform != ring.transform) Object.DestroyImmediate(f);
            }

            // Layer 2 is Unity's built-in Ignore Raycast layer.
            SetLayerRecursive(go, 2); // ignora raycast: não trava tiro nem clique

            // Added after the clean-up, so each spawned copy runs RuneTrap's Awake on an already
            // stripped hierarchy.
            go.AddComponent<RuneTrap>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
            Log.LogInfo("Prefab da runa registrado.");
        }

        private static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                SetLayerRecursive(child.gameObject, layer);
            }
        }

        private void CreateStaff()
        {
            // tenta cada candidato na ordem; fica com o primeiro que existir
            string[] candidates = { "StaffFireball", "StaffIceShards", "StaffShield" };
            string baseName = null;
            foreach (var c in candidates)
            {
                // The first candidate found in the prefab list becomes the base; the rest are
                // ignored.
                if (PrefabManager.Instance.GetPrefab(c) != null) { baseName = c; break; }
            }
            if (baseName == null)
            {
                Log.LogError("Nenhum cajado base encontrado. O item não foi criado.");
                return;
            }

            var config = new ItemConfig
            {
                Name = StaffToken,
                Description = "$item_runestaff_desc",
                CraftingStation = CraftingStations.Forge,
                MinStationLevel = 1,
                Requirements = RuneStaffUpgrades.BaseRequirements()
            };

            // The clone inherits the base staff's projectile attack, which AttackPatch intercepts
            // by name token.
            var staff = new CustomItem(StaffPrefabName, baseName, config);
            var shared = staff.ItemDrop.m_itemData.m_shared;

            if (shared != null)
            {
                if (shared.m_attack != null)
                {
                    // The eitr cost is copied from config when the item is built. Stamina and
                    // health costs are zeroed, so casting spends only eitr.
                    shared.m_attack.m_attackEitr = EitrCost.Value;
                    shared.m_attack.m_attackStamina = 0f;
                    shared.m_attack.m_attackHealth = 0f;
                }
                else Log.LogWarning("Não consegui definir o custo de eitr do cajado.");

                RuneStaffVisual.ApplyToItem(shared);

                // Base damage and every per-level stat are zeroed, so raising quality up to 7
                // changes none of these item stats.
                shared.m_maxQuality = 7;
                shared.m_damages = default;
                shared.m_damagesPerLevel = default;
                shared.m_durabilityPerLevel = 0f;
                shared.m_armorPerLevel = 0f;
                shared.m_blockPowerPerLevel = 0f;
                shared.m_deflectionForcePerLevel = 0f;
            }

            RuneStaffModel.Apply(staff.ItemPrefab);
            ItemManager.Instance.AddItem(staff);
            Log.LogInfo($"Cajado de Runas registrado (base: {baseName}).");
        }

        private void AddLocalization()
        {
            // Keys are registered without the $ prefix that the item tokens use when they are
            // looked up.
            var loc = LocalizationManager.Instance.GetLocalization();
            string eng = "English";
            loc.AddTranslation(ref eng, new System.Collections.Generic.Dictionary<string, string>
            {
                { "item_runestaff", "Staff of Runes" },
                { "item_runestaff_desc", "Traces an elemental rune on the ground. When an enemy steps on it, it detonates. Press the swap key (default V) while holding it to change rune type. Each biome upgrade (Swamp to Deep North) adds 25% rune potency." },
                { "item_runestaff_potency", "Rune potency" },
                { "rune_selected", "Rune" },
                { "rune_fire", "Fire Rune" },
                { "rune_frost", "Frost Rune" },
                { "rune_lightning", "Lightning Rune" },
                { "rune_poison", "Poison Rune" },
                { "rune_explosive", "Explosive Rune" }
            });
            string ptbr = "Portuguese_Brazilian";
            loc.AddTranslation(ref ptbr, new System.Collections.Generic.Dictionary<string, string>
            {
                { "item_runestaff", "Cajado de Runas" },
                { "item_runestaff_desc", "Traça uma runa elemental no chão. Quando um inimigo pisa nela, ela detona. Com o cajado na mão, aperte a tecla de troca (padrão V) para mudar o tipo de runa. Cada upgrade de bioma (do Pântano ao Extremo Norte) soma 25% de potência às runas." },
                { "item_runestaff_potency", "Potência das runas" },
                { "rune_selected", "Runa" },
                { "rune_fire", "Runa de Fogo" },
                { "rune_frost", "Runa de Gelo" },
                { "rune_lightning", "Runa de Raio" },
                { "rune_poison", "Runa de Veneno" },
                { "rune_explosive", "Runa Explosiva" }
            });
        }

        private void ApplyPatches()
        {
            var harmony = new Harmony(PluginGUID);

            // Tries the first method name, then the fallback. If neither exists, nothing is
            // patched and the staff keeps its normal projectile.
            var target = AccessTools.Method(typeof(Attack), "ProjectileAttackTriggered");
            if (target == null)
            {
                target = AccessTools.Method(typeof(Attack), "FireProjectileBurst");
            }
            if (target == null)
            {
                Log.LogError("Não achei o método de disparo de projétil em Attack. O cajado vai atirar o projétil normal.");
            }
            else
            {
                // A prefix that returns false skips the original method. That is how the
                // projectile gets replaced by a rune.
                harmony.Patch(target, prefix: new HarmonyMethod(typeof(AttackPatch), nameof(AttackPatch.Prefix)));
                Log.LogInfo("Patch aplicado em Attack." + target.Name);
            }

            RuneStaffUpgrades.ApplyPatches(harmony);
            RuneStaffVisual.ApplyPatches(harmony);
        }
    }

    // comando de console runetraps_itens <busca>: lista nomes de item que batem
    // a busca. Usado para descobrir os nomes internos dos itens dos upgrades.
    internal class ItemSearchCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "runetraps_itens";
        public override string Help => "Procura nomes internos de itens para a config de upgrades. Ex.: runetraps_itens gold";

        public override void Run(string[] args)
        {
            if (ObjectDB.instance == null || Console.instance == null) return;
            // With no argument the search string is empty, so every item name matches, up to the
            // 40-line cap.
            string search = (args != null && args.Length > 0) ? args[0].ToLowerInvariant() : "";
            int shown = 0;
            foreach (var go in ObjectDB.instance.m_items)
            {
                if (go == null) continue;
                if (search.Length > 0 && !go.name.ToLowerInvariant().Contains(search)) continue;
                Console.instance.Print(go.name);
                // Stops after 40 matches and prints a hint to narrow the search.
                if (++shown >= 40) { Console.instance.Print("... (mostrando só os 40 primeiros; refine a busca)"); break; }
            }
            if (shown == 0) Console.instance.Print("Nenhum item encontrado.");
        }
    }

    // patch em runtime numa função privada de Attack. A assinatura já mudou
    // entre versões do jogo; se falhar, o cajado volta a atirar o projétil normal.
    internal static class AttackPatch
    {
        private static bool _warned;

        /// <summary>
        /// Returns true to let the original attack run, for other weapons, missing fields or
        /// errors. It returns false only after a rune has been placed for the rune staff.
        /// </summary>
        public static bool Prefix(Attack __instance)
        {
            try
            {
                // Traverse reads the private fields by name. If a field is missing, the null
                // checks below fall back to the original attack.
                var t = Traverse.Create(__instance);
                ItemDrop.ItemData weapon = t.Field("m_weapon").GetValue<ItemDrop.ItemData>();
                if (weapon == null || weapon.m_shared == null) return true;
                if (weapon.m_shared.m_name != RuneTrapsPlugin.StaffToken) return true;

                Humanoid character = t.Field("m_character").GetValue<Humanoid>();
                if (character == null)
                {
                    // Warns only once so a missing field does not spam the log on every attack.
                    if (!_warned)
                    {
                        _warned = true;
                        RuneTrapsPlugin.Log.LogWarning("Campo m_character não encontrado em Attack.");
                    }
                    return true;
                }

                RuneSpell.PlaceRune(character, weapon);
                return false;
            }
            catch (System.Exception e)
            {
                RuneTrapsPlugin.Log.LogError("Erro no patch de ataque: " + e);
                return true;
            }
        }
    }
}
