// The host's part, as Valheim with BepInEx and Jotunn would play it, on the stand-ins in stubs/: a
// small world, the plug-in loaded as BepInEx loads it, Jotunn's vanilla-prefab event, then host
// actions, printing what the game would show.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using RuneTraps;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Drives one session: the constructor builds the world and loads the plug-ins, then Do runs one
/// action per script line and steps frames where time has to pass.
/// </summary>
public class Host
{
    /// <summary>
    /// Seconds per simulated frame; each Step moves Time forward by this much.
    /// </summary>
    private const float Frame = 0.05f;
    /// <summary>
    /// Prefab names of the plain items put into the world. They include every item the default
    /// upgrade tiers name, so each of those tiers finds its prefab by name.
    /// </summary>
    private static readonly string[] Items =
    {
        "Wood", "FineWood", "Bronze", "SurtlingCore", "ElderBark", "Iron", "IronScrap", "IronNails", "Guck", "Silver",
        "Obsidian", "FreezeGland", "BlackMetal", "LinenThread", "Needle", "Eitr", "BlackCore", "Carapace",
        "FlametalNew", "CharredBone", "MoltenCore", "Crystal", "WolfPelt"
    };

    public readonly Player Player;

    /// <summary>
    /// Builds everything in a fixed order. The game singletons come first, since AddPrefab and
    /// AddItem write into ZNetScene and ObjectDB. Then come the vanilla prefabs and the player,
    /// then the plug-ins, whose constructors read Paths.ConfigPath. The vanilla-prefab event goes
    /// last, so only handlers the plug-ins have already subscribed receive it.
    /// </summary>
    public Host(string configDir)
    {
        // A new start: what an earlier start in this process left behind goes.
        foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
        {
            // Taking the whole object goes for its children too, so nothing from the earlier start
            // is found by the lookups that follow.
            Object.DestroyImmediate(b.gameObject);
        }
        ZNet.instance = new ZNet();
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        Console.instance = new Console();
        Chat.instance = new Chat();
        InventoryGui.instance = new InventoryGui();
        Menu.m_visible = TextInput.m_visible = false;
        Localization.instance.SetLanguage("English");

        var vanilla = new GameObject("Vanilla");
        // Inactive, so behaviours on the prefabs under it never get Awake and serve only as
        // templates.
        vanilla.SetActive(false);
        foreach (var name in Items)
        {
            AddItem(vanilla, name);
        }
        foreach (var name in new[] { "StaffFireball", "StaffIceShards", "StaffShield" })
        {
            AddStaff(vanilla, name);
        }
        // These prefab names match Jotunn's CraftingStations.Forge and GaldrTable, which is how
        // recipes and the tier switch find the two stations.
        AddPrefab(vanilla, "forge").AddComponent<CraftingStation>().m_name = "$piece_forge";
        AddPrefab(vanilla, "piece_magetable").AddComponent<CraftingStation>().m_name = "$piece_magetable";
        Player = (Player)Spawn("Player", 0f, 0f, "player");
        Player.m_localPlayer = Player;

        // BepInEx: each plug-in class of the assembly on the manager object, its config in configDir.
        Paths.ConfigPath = configDir;
        var manager = new GameObject("BepInEx_Manager");
        // Every class in the plug-in's assembly that is marked BepInPlugin is loaded, not only
        // RuneTrapsPlugin.
        foreach (var type in typeof(RuneTrapsPlugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin))))
        {
            var id = type.GetCustomAttribute<BepInPlugin>().GUID;
            // Removes patches that an earlier Host in the same process left under this GUID, so
            // patching again does not stack a second copy.
            new Harmony(id).UnpatchAll(id);
            // The manager object is active, so the plug-in wakes inside AddComponent, before the
            // next type is loaded.
            manager.AddComponent(type);
        }
        // Raised only after every plug-in exists, so their subscribed handlers run with all
        // vanilla prefabs already registered.
        PrefabManager.VanillaPrefabsAvailable();
    }

    /// <summary>
    /// Keeps the local transform under the container and registers the object with ZNetScene, which
    /// is where PrefabManager.GetPrefab looks when no custom prefab has the name.
    /// </summary>
    private static GameObject AddPrefab(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    private static ItemDrop AddItem(GameObject parent, string name)
    {
        var drop = AddPrefab(parent, name).AddComponent<ItemDrop>();
        // The token is "$item_" plus the lowercased prefab name: "FineWood" gives
        // "$item_finewood".
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        ObjectDB.instance.m_items.Add(drop.gameObject);
        return drop;
    }

    // A vanilla staff: fire damage, an attack with all three costs, its icon, and a 1.8 m shaft
    // under its attach point.
    private static void AddStaff(GameObject parent, string name)
    {
        var drop = AddItem(parent, name);
        var shared = drop.m_itemData.m_shared;
        // For StaffFireball this gives "$item_stafffireball_description".
        shared.m_description = shared.m_name + "_description";
        shared.m_maxQuality = 4;
        shared.m_damages.m_fire = 40f;
        shared.m_attack = new Attack { m_attackEitr = 35f, m_attackStamina = 5f, m_attackHealth = 2f };
        // The "tooltip" action prints this name, for example "StaffFireball_icon", which shows
        // whether a staff kept its base icon.
        var icon = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name + "_icon" };
        shared.m_icons = new[] { Sprite.Create(icon, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f)) };

        var attach = new GameObject("attach");
        attach.transform.SetParent(drop.transform, false);
        var model = new GameObject("model");
        model.transform.SetParent(attach.transform, false);
        // The two vertices span y from -0.3 to 1.5. That gives bounds of size (0.1, 1.8, 0.1)
        // centred at (0, 0.6, 0), a shaft that rises mostly above the attach point.
        var mesh = new Mesh { vertices = new[] { new Vector3(-0.05f, -0.3f, -0.05f), new Vector3(0.05f, 1.5f, 0.05f) } };
        mesh.RecalculateBounds();
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>();
    }

    /// <summary>
    /// A kind of "player" makes a Player in the Players faction, "tamed" a tamed Character with
    /// MonsterAI, and "noai" a Character with no AI. Anything else, such as the default "hostile",
    /// makes an untamed Character with MonsterAI.
    /// </summary>
    private static Character Spawn(string name, float x, float z, string kind)
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(x, 0f, z);
        // The ZNetView is added first, so it is already on the object when the character component
        // is added and woken.
        go.AddComponent<ZNetView>();
        var c = kind == "player" ? go.AddComponent<Player>() : go.AddComponent<Character>();
        c.m_name = name;
        c.m_tamed = kind == "tamed";
        if (kind == "player") c.m_faction = Character.Faction.Players;
        else if (kind != "noai") go.AddComponent<MonsterAI>();
        return c;
    }

    private static ItemDrop.ItemData NewItem(string prefab, int quality)
    {
        // PrefabManager checks the plug-in's custom prefabs before ZNetScene, so the staff can be
        // made by its prefab name.
        var item = PrefabManager.Instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_quality = quality;
        return item;
    }

    private static void Step() => Time.Step(Frame);
    /// <summary>
    /// Uses the invariant culture, so "2.5" parses the same under any machine locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    private static void Out(string s) => System.Console.WriteLine(s);

    /// <summary>
    /// The first word picks the action and the rest are its arguments; a blank line does nothing.
    /// Actions that need time call Step themselves.
    /// </summary>
    public void Do(string line)
    {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        switch (w[0])
        {
            case "press":
                // Case is ignored, so "r" gives KeyCode.R. The key counts as down only during the
                // Step that follows.
                Input.Press(Enum.Parse<KeyCode>(w[1], true));
                Step();
                break;
            case "aim":
                // "sky" looks up and forward at 45 degrees. Otherwise the look direction runs,
                // unnormalised, from the eye to the ground point (x, 0, z): "aim 3 4" looks at (3,
                // 0, 4).
                Player.m_lookDir = w[1] == "sky" ? new Vector3(0f, 1f, 1f) : new Vector3(F(w[1]), 0f, F(w[2])) - Player.GetEyePoint();
                break;
            case "attack":
                Player.StartAttack(null, false);
                Step();
                break;
            case "equip":
                // The quality is optional: "equip StaffFireball 3" gives quality 3, and "equip
                // StaffFireball" gives quality 1.
                Player.EquipItem(NewItem(w[1], w.Length > 2 ? int.Parse(w[2]) : 1));
                break;
            case "spawn":
                // "spawn Wolf 5 2 tamed" puts a tamed Wolf at (5, 0, 2); with no kind given it is
                // hostile.
                Spawn(w[1], F(w[2]), F(w[3]), w.Length > 4 ? w[4] : "hostile");
                Step();
                break;
            case "wait":
                // The limit is parsed again on every pass. With 0.05 s frames, "wait 1" steps
                // twenty or twenty-one times, depending on how the float sum rounds.
                for (float t = 0f; t < F(w[1]); t += Frame)
                {
                    Step();
                }
                break;
            case "craft":
                // Matches the recipe by its item's prefab name; First throws when no recipe makes
                // that item.
                Craft(ObjectDB.instance.m_recipes.First(r => r.m_item.name == w[1]), null);
                break;
            case "upgrade":
                var held = Player.GetCurrentWeapon();
                // The held item carries no prefab name, so its recipe is found by the shared name
                // token. Craft then treats the held item as the one being upgraded.
                Craft(ObjectDB.instance.m_recipes.First(r => r.m_item.m_itemData.m_shared.m_name == held.m_shared.m_name), held);
                break;
            case "tooltip":
                var item = Player.GetCurrentWeapon();
                // The tooltip comes with $ tokens, which are turned into the current language
                // here.
                Out(Localization.instance.Localize(item.GetTooltip()));
                Out("Icon: " + item.m_shared.m_icons[0].name);
                break;
            case "console":
                // Passes everything after the verb, leading space included: "console
                // runetraps_itens" hands over " runetraps_itens".
                Console.instance.TryRunCommand(line.Trim().Substring(w[0].Length));
                break;
            case "language":
                Localization.instance.SetLanguage(w[1]);
                break;
            case "open":
            case "close":
                // All panel flags are set together, so after "open X" only X is open and after
                // "close" every panel is shut. The second word is read only when opening, so a
                // bare "close" works.
                bool open = w[0] == "open";
                Chat.instance.m_hasFocus = open && w[1] == "chat";
                Console.instance.m_visible = open && w[1] == "console";
                Menu.m_visible = open && w[1] == "menu";
                TextInput.m_visible = open && w[1] == "text";
                if (open && w[1] == "inventory") InventoryGui.instance.Show(null, null);
                else InventoryGui.instance.Hide();
                break;
            case "show":
                Show();
                break;
            default:
                Out("Unknown action: " + w[0]);
                break;
        }
    }

    // The crafting panel on a recipe: what the station asks for the quality the craft gives, then the craft.
    private void Craft(Recipe recipe, ItemDrop.ItemData upgrade)
    {
        // Selecting the recipe and then stepping a frame lets anything that watches the open panel
        // adjust the recipe before its costs are read.
        InventoryGui.instance.Show(recipe, upgrade);
        Step();
        // A new staff gives quality 1; upgrading a quality 2 staff gives 3.
        int quality = upgrade == null ? 1 : upgrade.m_quality + 1;
        // Requirements that ask nothing at this quality are left out. A line reads like "forge
        // asks for quality 1: FineWood x10, Bronze x6", with the station and items given by prefab
        // name.
        var costs = recipe.m_resources.Where(r => r.GetAmount(quality) > 0).Select(r => r.m_resItem.name + " x" + r.GetAmount(quality));
        Out($"{recipe.m_craftingStation.name} asks for quality {quality}: {string.Join(", ", costs)}");
        InventoryGui.instance.Hide();
        // Nothing is taken from any inventory. A craft equips a fresh quality 1 item, and an
        // upgrade raises the held item in place; past m_maxQuality only the costs are printed.
        if (upgrade == null) Player.EquipItem(NewItem(recipe.m_item.name, 1));
        else if (quality <= upgrade.m_shared.m_maxQuality) upgrade.m_quality = quality;
    }

    private static void Show()
    {
        foreach (var rune in Object.FindObjectsOfType<RuneTrap>())
        {
            var zdo = rune.GetComponent<ZNetView>().GetZDO();
            // The stored multiplier is a fraction, so 1.25 prints as 125%.
            Out($"Rune {RuneKinds.Get(zdo.GetInt(RuneTrap.KeyKind)).Id} at {rune.transform.position}, potency {zdo.GetFloat(RuneTrap.KeyMult) * 100f:0}%");
        }
        foreach (var c in Character.GetAllCharacters().Where(c => !c.IsPlayer()))
        {
            var hit = c.m_lastHit;
            // The attacker is matched by ZDOID among the living characters; when it is gone, its
            // name prints empty.
            var by = hit == null ? null : Character.GetAllCharacters().FirstOrDefault(a => a.GetZDOID().Equals(hit.m_attacker));
            Out($"{c.m_name} at {c.transform.position}: health {c.m_health:0}" + (hit == null ? "" : $", hit by {by?.m_name}, pushed {hit.m_pushForce:0}"));
        }
    }
}
