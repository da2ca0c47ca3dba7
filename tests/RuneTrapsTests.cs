/*
 * Drives the RuneTraps plug-in end to end through a scripted host: each test starts the host on a
 * fresh temporary folder, sends it text actions such as "equip", "aim", "attack", "wait" and
 * "spawn", and checks the captured console output and the resulting game objects. Start must run
 * before Run, because Run sends its actions to the host that Start creates. Calling Start again in
 * the same test restarts on the same folder, so the saved config carries over, as in a second game
 * session. Dispose deletes the folder after each test.
 */
using System;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using RuneTraps;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in and the stand-ins share static state, as one game process would: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the plug-in through the example's host, as a user does, and acts as the host does.
public class RuneTrapsTests : IDisposable
{
    /// <summary>
    /// Each test gets its own instance, so every test has a unique folder and never sees another
    /// test's config.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "runetraps-" + Guid.NewGuid().ToString("N"));
    private Host _host;

    /// <summary>
    /// The host looks for the config under this name, so tests can write a file here before Start
    /// or read back the one the plug-in saved.
    /// </summary>
    private string ConfigPath => Path.Combine(_dir, RuneTrapsPlugin.PluginGUID + ".cfg");

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    // Starts the host; a config text, when given, is the saved config file it finds.
    private string Start(string config = null)
    {
        if (config != null)
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(ConfigPath, config);
        }
        // The host is replaced each time, so a second Start behaves like a restart that reads
        // whatever config the first run saved.
        return Capture(() => _host = new Host(_dir));
    }

    /// <summary>
    /// Actions run in the given order against the current host, and the output of all of them is
    /// joined into one string.
    /// </summary>
    private string Run(params string[] actions) => Capture(() => Array.ForEach(actions, _host.Do));

    private static string Capture(Action action)
    {
        var old = System.Console.Out;
        var text = new StringWriter();
        // The console is swapped globally, which only works because tests run one at a time.
        System.Console.SetOut(text);
        try
        {
            action();
        }
        finally
        {
            // Restoring in finally keeps the real console even when an action throws.
            System.Console.SetOut(old);
        }
        return text.ToString();
    }

    /// <summary>
    /// Trimming and dropping empty entries means a trailing newline or carriage return never adds
    /// an empty line to the expected arrays.
    /// </summary>
    private static string[] Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    private static RuneTrap[] Runes() => Object.FindObjectsOfType<RuneTrap>();
    /// <summary>
    /// Rounding absorbs float drift, so positions compare as whole metres, in the order Runes
    /// returns them.
    /// </summary>
    private static float[] RuneZ() => Runes().Select(r => MathF.Round(r.transform.position.z)).ToArray();
    /// <summary>
    /// Single throws unless exactly one creature has the name, so each test spawns distinct names.
    /// </summary>
    private static Character Creature(string name) => Character.GetAllCharacters().Single(c => c.m_name == name);

    [Fact]
    public void Load_BindsConfigAddsTextsPatchesAndCommand()
    {
        var log = Start();

        var config = File.ReadAllText(ConfigPath);
        // The saved file must contain every section heading, which shows each group of settings
        // was bound at load.
        foreach (var section in new[] { "1 - Magia", "2 - Runa Fogo", "2 - Runa Gelo", "2 - Runa Raio", "2 - Runa Veneno", "2 - Runa Explosiva", "3 - Controles", "4 - Upgrades", "5 - Visual" })
        {
            Assert.Contains("[" + section + "]", config);
        }
        Assert.Contains("Patch aplicado em Attack.ProjectileAttackTriggered", log);
        Assert.Equal("Staff of Runes", Localization.instance.Localize("$item_runestaff"));
        Run("language Portuguese_Brazilian");
        Assert.Equal("Cajado de Runas", Localization.instance.Localize("$item_runestaff"));
        // Any output is allowed except the unknown-command reply, which proves the command exists.
        Assert.DoesNotContain("Unknown command", Run("console runetraps_itens"));
    }

    [Fact]
    public void Registration_MakesRunePrefabAndStaff()
    {
        var log = Start();

        Assert.Contains("Prefab da runa registrado.", log);
        Assert.Contains("Cajado de Runas registrado (base: StaffFireball).", log);
        Assert.Equal("RuneTraps_runa_de_fogo", RuneKinds.Get(0).Texture.name);
        var rune = PrefabManager.Instance.GetPrefab(RuneTrapsPlugin.RunePrefabName);
        Assert.NotNull(rune.GetComponent<RuneTrap>());
        Assert.Empty(rune.GetComponentsInChildren<Collider>(true));
        // Layer 2 is Unity's Ignore Raycast layer, and with no colliders the rune cannot block
        // aiming or hits.
        Assert.All(rune.GetComponentsInChildren<Transform>(true), t => Assert.Equal(2, t.gameObject.layer));
        var ring = Assert.Single(rune.GetComponentsInChildren<MeshRenderer>(true));
        Assert.Equal("Ring", ring.name);
        Assert.NotNull(ring.sharedMaterial);
        Assert.Equal("RuneTraps_Quad", ring.GetComponent<MeshFilter>().sharedMesh.name);

        var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.name == RuneTrapsPlugin.StaffPrefabName);
        Assert.Equal("forge", recipe.m_craftingStation.name);
        Assert.Equal(1, recipe.m_minStationLevel);
        Assert.Equal(new[] { "FineWood 10", "Bronze 6", "SurtlingCore 4" }, recipe.m_resources.Select(r => r.m_resItem.name + " " + r.GetAmount(1)));
        var shared = recipe.m_item.m_itemData.m_shared;
        Assert.Equal((10f, 0f, 0f), (shared.m_attack.m_attackEitr, shared.m_attack.m_attackStamina, shared.m_attack.m_attackHealth));
        Assert.Equal(7, shared.m_maxQuality);
        // A total of zero means the staff's own attack deals no damage, so all damage comes from
        // runes.
        Assert.Equal(0f, shared.m_damages.GetTotalDamage());
        // The base staff keeps its own data.
        var baseShared = PrefabManager.Instance.GetPrefab("StaffFireball").GetComponent<ItemDrop>().m_itemData.m_shared;
        // These are the base staff's values, unchanged, so the clone's 10 eitr cost did not leak
        // into the base.
        Assert.Equal((35f, 40f), (baseShared.m_attack.m_attackEitr, baseShared.m_damages.m_fire));
    }

    [Fact]
    public void RuneChoice_CyclesShowsAndPersists()
    {
        Start();
        Assert.Equal(new[] { "[Center] Rune: Frost Rune", "[Center] Rune: Lightning Rune" }, Lines(Run("equip RuneStaff", "press V", "press V")));
        // The fourth kind comes out in Portuguese, showing the label follows the language chosen
        // at run time.
        Assert.Contains("[Center] Runa: Runa de Veneno", Run("language Portuguese_Brazilian", "press V"));

        Start();
        // After the restart the choice is read back as index 3, the poison kind. Index order is
        // fire 0, frost 1, lightning 2, poison 3, explosive 4, and one more press after explosive
        // wraps to fire.
        Assert.Equal(3, RuneTrapsPlugin.SelectedKind.Value);
        Assert.Equal(new[] { "[Center] Rune: Explosive Rune", "[Center] Rune: Fire Rune" }, Lines(Run("equip RuneStaff", "press V", "press V")));
    }

    [Fact]
    public void RuneChoice_NothingWithAnotherWeaponOrOpenInterface()
    {
        Start();
        Assert.Equal("", Run("equip StaffFireball", "press V"));
        Run("equip RuneStaff");
        foreach (var ui in new[] { "chat", "console", "inventory", "menu", "text" })
        {
            // Each open interface swallows the key, and "close" shuts it before the next one
            // opens.
            Assert.Equal("", Run("open " + ui, "press V", "close"));
        }
        Assert.Equal(0, RuneTrapsPlugin.SelectedKind.Value);
    }

    [Fact]
    public void Casting_PlacesSelectedRuneWhereAimed()
    {
        Start();
        // A quality 2 staff and one press give kind 1 (frost), and the missing projectile line
        // shows the cast was replaced.
        Assert.DoesNotContain("fires the projectile", Run("equip RuneStaff 2", "press V", "aim 0 8", "attack"));

        var rune = Assert.Single(Runes());
        Assert.Equal("(0.00, 0.00, 8.00)", rune.transform.position.ToString());
        var zdo = rune.GetComponent<ZNetView>().GetZDO();
        Assert.Equal(1, zdo.GetInt(RuneTrap.KeyKind));
        // The multiplier 1.25 comes from quality 2. Quality 3 gives 1.5 (150%, 90 damage instead
        // of 60), which is 25% per level above 1.
        Assert.Equal(1.25f, zdo.GetFloat(RuneTrap.KeyMult));
        Assert.InRange(ZNet.instance.GetTime().Ticks - zdo.GetLong(RuneTrap.KeyBorn), 0, TimeSpan.TicksPerSecond);
        // The caster's ZDOID is stored as two longs, and the id half is cast back to uint when
        // rebuilt.
        Assert.Equal(_host.Player.GetZDOID(), new ZDOID(zdo.GetLong(RuneTrap.KeyCasterUser), (uint)zdo.GetLong(RuneTrap.KeyCasterId)));

        Assert.Contains("Player fires the projectile of $item_stafffireball.", Run("equip StaffFireball", "attack"));
        Assert.Single(Runes());
    }

    [Fact]
    public void Casting_NeedsGroundInRange_AndKeepsTheNewestRunes()
    {
        Start();
        // A point 25 m away is out of range and the sky has no ground, so neither cast leaves a
        // rune.
        Run("equip RuneStaff", "aim 0 25", "attack", "aim sky", "attack");
        Assert.Empty(Runes());

        // The middle rune fires; gone, it doesn't count, so the fourth cast removes none.
        Run("aim 0 3", "attack", "aim 0 9", "attack", "aim 0 15", "attack", "wait 1.1", "spawn Wolf 0 9", "wait 1", "aim 0 12", "attack");
        // Runes were cast at 3, 9 and 15. The wolf fires the one at 9, so the cast at 12 finds
        // only two live runes and removes none. The next cast, at 18, removes the oldest one, at
        // 3.
        Assert.Equal(new[] { 3f, 15f, 12f }, RuneZ());
        Run("aim 0 18", "attack");
        Assert.Equal(new[] { 15f, 12f, 18f }, RuneZ());
    }

    [Fact]
    public void Trap_DetonatesOnHostileAndHitsUntamed()
    {
        Start();
        // The tamed pet stands as close to the rune as the wolf does, yet it is neither a trigger
        // nor a target.
        Run("equip RuneStaff", "aim 0 8", "attack", "wait 1.1", "spawn Pet -0.5 8 tamed", "spawn Wolf 0.5 8.5", "wait 0.2");

        var wolf = Creature("Wolf");
        // From 200 to 140 is 60 damage from a quality 1 fire rune.
        Assert.Equal(140f, wolf.m_health);
        Assert.Equal(30f, wolf.m_lastHit.m_pushForce);
        Assert.True(wolf.m_lastHit.m_dir.magnitude > 0.99f);
        Assert.Equal(_host.Player.GetZDOID(), wolf.m_lastHit.m_attacker);
        Assert.Equal(200f, Creature("Pet").m_health);
        // A fired rune stays briefly and is gone one second later.
        Assert.Single(Runes());
        Run("wait 1");
        Assert.Empty(Runes());
    }

    [Fact]
    public void Trap_ArmsFirst_OnlyMonstersTrigger_KindRadiusHits()
    {
        Start();
        Run("equip RuneStaff", "aim 0 8", "attack", "spawn Wolf 0 8", "wait 0.5");
        // At 0.5 s the rune is still arming, and by 1.1 s it has fired. The delay therefore lies
        // between these two times.
        Assert.Equal(200f, Creature("Wolf").m_health);
        Run("wait 0.6");
        Assert.Equal(140f, Creature("Wolf").m_health);

        // Four presses from fire select the explosive rune. Creatures spawned with "noai" don't
        // set it off, even at 1 m.
        Run("press V", "press V", "press V", "press V", "aim 0 16", "attack", "spawn Near 1 16 noai", "spawn Mid 5 16 noai", "spawn Far 8 16 noai", "wait 1.5");
        Assert.Equal(200f, Creature("Near").m_health);
        Run("spawn Boar 0 16", "wait 0.2");
        // The boar fires it: Mid, 5 m away, takes 120 damage, while Far, at 8 m, is outside the
        // radius.
        Assert.Equal(80f, Creature("Mid").m_health);
        Assert.Equal(200f, Creature("Far").m_health);
    }

    [Fact]
    public void Trap_UnfiredExpires_OnlyOwnerActs()
    {
        Start("[1 - Magia]\nDuracaoSegundos = 3\n");
        Run("equip RuneStaff", "aim 0 8", "attack", "aim 0 14", "attack");
        // Runes()[1] is the rune at 14, now owned by another peer, so this host neither expires it
        // nor lets it detonate.
        Runes()[1].GetComponent<ZNetView>().GetZDO().m_owner = 2;

        Run("wait 2.5");
        Assert.Equal(new[] { 8f, 14f }, RuneZ());
        Run("wait 1", "spawn Wolf 0 14", "wait 1");
        // At 3.5 s the rune at 8 expired under the 3 s duration, and the foreign-owned rune at 14
        // ignored the wolf.
        Assert.Equal(new[] { 14f }, RuneZ());
        Assert.Equal(200f, Creature("Wolf").m_health);
    }

    [Fact]
    public void Upgrades_AskForTheTierTheCraftGives()
    {
        Start();
        // Crafting gives quality 1, and each "upgrade" reports the next tier's station and cost.
        Assert.Contains("forge asks for quality 1: FineWood x10, Bronze x6, SurtlingCore x4", Run("craft RuneStaff"));
        Assert.Contains("forge asks for quality 2: ElderBark x10, Iron x8, Guck x6", Run("upgrade"));
        Run("upgrade", "upgrade");
        Assert.Contains("piece_magetable asks for quality 5: Eitr x10, BlackCore x2, Carapace x8", Run("upgrade"));
        Assert.Equal(5, _host.Player.GetCurrentWeapon().m_quality);
        // Other requirements keep the game's rule.
        Assert.Equal(4, new Piece.Requirement { m_amount = 5, m_amountPerLevel = 2 }.GetAmount(3));
    }

    [Fact]
    public void Upgrades_LeaveOutAndLogUnknownItems()
    {
        var log = Start("[4 - Upgrades]\nPantano = Iron:3, NoSuchItem:2\n");
        // The bad entry is logged with its tier name and level, and the log points to the item
        // search command.
        Assert.Contains("Upgrade Pântano (nível 2): 'NoSuchItem:2'", log);
        Assert.Contains("runetraps_itens", log);
        // The unknown item is left out, so tier 2 asks only for Iron x3.
        Assert.Contains("forge asks for quality 2: Iron x3\n", Run("equip RuneStaff", "upgrade"));
    }

    [Fact]
    public void Upgrades_PotencyReachesRuneDamage()
    {
        Start();
        Run("equip RuneStaff 3", "aim 0 8", "attack", "wait 1.1", "spawn Wolf 0 8", "wait 0.2");
        Assert.Equal(110f, Creature("Wolf").m_health);
    }

    [Fact]
    public void Visual_TooltipShowsPotencyOfTheStaffOnly()
    {
        Start();
        Assert.Contains("\nRune potency: <color=orange>100%</color>", Run("equip RuneStaff", "tooltip"));
        Assert.Contains("\nPotência das runas: <color=orange>150%</color>", Run("language Portuguese_Brazilian", "equip RuneStaff 3", "tooltip"));
        // The base staff's tooltip gets no potency line.
        Assert.DoesNotContain("Potência", Run("equip StaffFireball", "tooltip"));
    }

    [Fact]
    public void Visual_IconFollowsItsSwitch()
    {
        Start();
        Assert.Contains("Icon: RuneTraps_cajado_icone", Run("equip RuneStaff", "tooltip"));
        Start("[5 - Visual]\nUsarIconeNovo = False\n");
        // With the new icon off, the staff keeps the base staff's icon.
        Assert.Contains("Icon: StaffFireball_icon", Run("equip RuneStaff", "tooltip"));
    }

    [Fact]
    public void Model_ReplacesBaseRenderersScaledToBase()
    {
        Start();
        var attach = PrefabManager.Instance.GetPrefab(RuneTrapsPlugin.StaffPrefabName).transform.Find("attach");
        var model = Assert.Single(attach.GetComponentsInChildren<MeshRenderer>(true)).transform;
        Assert.Equal("RuneStaffModel", model.name);
        Assert.Equal("RuneTraps_Cajado", model.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.NotNull(model.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_MainTex"));
        // The base shaft is 1.8 m; the mesh is 1 m long: 1.8 * 0.75.
        Assert.Equal(1.35f, model.localScale.y, 3);
        // The model sits 0.6 m up the attach point.
        Assert.Equal("(0.00, 0.60, 0.00)", model.localPosition.ToString());

        Start("[5 - Visual]\nTamanhoDoModelo = 2\nInverterPonta = True\n");
        model = PrefabManager.Instance.GetPrefab(RuneTrapsPlugin.StaffPrefabName).transform.Find("attach").Find("RuneStaffModel");
        // Size 2 doubles the base-fitted scale: 1.35 × 2 = 2.7.
        Assert.Equal(2.7f, model.localScale.y, 3);
        // With the tip inverted, the model's up axis points down.
        Assert.Equal(-1f, (model.localRotation * Vector3.up).y, 3);
    }

    [Fact]
    public void Model_SwitchedOffKeepsTheBase()
    {
        Start("[5 - Visual]\nUsarModeloNovo = False\n");
        var attach = PrefabManager.Instance.GetPrefab(RuneTrapsPlugin.StaffPrefabName).transform.Find("attach");
        // When off, the base's own renderer, named "model", stays as the only mesh.
        Assert.Equal("model", Assert.Single(attach.GetComponentsInChildren<MeshRenderer>(true)).name);
    }

    [Fact]
    public void ItemSearch_ListsMatchesOrSaysNone()
    {
        Start();
        // The search ignores case ("IRON" matches "Iron"), and results come back one per line in
        // this order.
        Assert.Equal(new[] { "Iron", "IronScrap", "IronNails" }, Lines(Run("console runetraps_itens IRON")));
        Assert.Equal(new[] { "Nenhum item encontrado." }, Lines(Run("console runetraps_itens zzz")));
    }
}
