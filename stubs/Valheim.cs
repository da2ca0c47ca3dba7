// Stand-in for Valheim's own game types (global namespace; the game is not served here): plain fields
// and the simplest behaviour that lets RuneTraps run in the example host and the tests. Only the
// members that RuneTraps, the host and the tests call; methods that Harmony patches are not inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
}

// A networked object's data. This peer is session 1; another owner means another peer runs it.
public class ZDO
{
    public const long LocalSession = 1;
    private static uint s_nextID;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public readonly ZDOID m_uid = new ZDOID(LocalSession, ++s_nextID);
    public long m_owner = LocalSession;

    public bool IsOwner() => m_owner == LocalSession;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out var v) ? (int)v : defaultValue;
    public long GetLong(string name, long defaultValue = 0) => m_values.TryGetValue(name, out var v) ? (long)v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_values.TryGetValue(name, out var v) ? (float)v : defaultValue;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, long value) => m_values[name] = value;
    public void Set(string name, float value) => m_values[name] = value;
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
    private ZDO m_zdo;

    protected void Awake() => m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public class ZNet
{
    private static readonly DateTime Start = new DateTime(2026, 1, 1);
    public static ZNet instance;

    // Network time follows the frames.
    public DateTime GetTime() => Start.AddSeconds(Time.time);
}

public class ZNetScene
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    /// <summary>
    /// Only the GameObject is destroyed here, whereas the game's ZNetScene also destroys the
    /// object's ZDO so that other peers drop it.
    /// </summary>
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();
    public readonly List<Recipe> m_recipes = new List<Recipe>();
}

public static class Skills
{
    public enum SkillType { None = 0, ElementalMagic = 9 }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_blunt, m_fire, m_frost, m_lightning, m_poison;
        public float GetTotalDamage() => m_blunt + m_fire + m_frost + m_lightning + m_poison;
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;
    public bool m_blockable, m_dodgeable;
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters }

    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 200f;
    public bool m_tamed;
    public Vector3 m_lookDir = Vector3.forward;
    public HitData m_lastHit; // what the host shows of the last hit

    // Listed while alive.
    public static List<Character> GetAllCharacters() => s_characters;
    protected void Awake() => s_characters.Add(this);
    protected void OnDestroy() => s_characters.Remove(this);

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_health <= 0f;
    public bool IsTamed() => m_tamed;
    public Faction GetFaction() => m_faction;
    /// <summary>
    /// Fixed at 0.5 in this stub, whereas the game reads the radius from the character's collider.
    /// </summary>
    public float GetRadius() => 0.5f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public Vector3 GetLookDir() => m_lookDir;
    public ZDOID GetZDOID() => GetComponent<ZNetView>().GetZDO().m_uid;

    /// <summary>
    /// Unlike the game, which sends the hit to the object's owner and applies resistances first,
    /// this stub subtracts the raw total at once: 200 health hit by 150 blunt and 60 fire drops to
    /// -10, so the object is destroyed.
    /// </summary>
    public void Damage(HitData hit)
    {
        m_lastHit = hit;
        m_health -= hit.m_damage.GetTotalDamage();
        if (IsDead()) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;

    /// <summary>
    /// This stub ignores target and secondaryAttack and always clones the weapon's primary attack
    /// without charging stamina or eitr; the game picks the secondary attack when asked and refuses
    /// an attack the character cannot pay for.
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        return weapon != null && weapon.m_shared.m_attack.Clone().Start(this, weapon);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public override bool IsPlayer() => true;
    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine($"[{type}] {msg}");
}

public class MonsterAI : MonoBehaviour
{
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Attack
{
    public float m_attackStamina, m_attackEitr, m_attackHealth;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    // The game's attack, cut to its trigger: the attacker and weapon are kept, then the projectile goes.
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        ProjectileAttackTriggered();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProjectileAttackTriggered() => System.Console.WriteLine($"{m_character.m_name} fires the projectile of {m_weapon.m_shared.m_name}.");
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // Unity copies serialized data: a cloned item has its own item, shared data and attack.
    internal override void Copied()
    {
        base.Copied();
        m_itemData = m_itemData.Clone();
        m_itemData.m_shared = m_itemData.m_shared.Copy();
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_quality = 1;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1)
        {
            var a = m_shared.m_attack;
            return FormattableString.Invariant($"{m_shared.m_description}\nQuality: {m_quality}/{m_shared.m_maxQuality}\nDamage: {m_shared.m_damages.GetTotalDamage()}\nAttack: {a.m_attackEitr} eitr, {a.m_attackStamina} stamina, {a.m_attackHealth} health");
        }

        public class SharedData
        {
            public string m_name = "", m_description = "";
            public int m_maxQuality = 1;
            public Attack m_attack = new Attack();
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public float m_durabilityPerLevel, m_armorPerLevel, m_blockPowerPerLevel, m_deflectionForcePerLevel;
            public Sprite[] m_icons = new Sprite[0];

            internal SharedData Copy()
            {
                var s = (SharedData)MemberwiseClone();
                s.m_attack = m_attack.Clone();
                return s;
            }
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        // Crafting costs m_amount; an upgrade to a quality costs m_amountPerLevel for each level above 1.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class InventoryGui
{
    public static InventoryGui instance;
    private bool m_visible;
    private KeyValuePair<Recipe, ItemDrop.ItemData> m_selectedRecipe;

    public static bool IsVisible() => instance != null && instance.m_visible;

    // Stand-in only: the player opens the panel on a recipe (with the item to upgrade, or none for a
    // new one), or closes it.
    public void Show(Recipe recipe, ItemDrop.ItemData upgradeItem)
    {
        m_selectedRecipe = new KeyValuePair<Recipe, ItemDrop.ItemData>(recipe, upgradeItem);
        m_visible = true;
    }

    public void Hide() => m_visible = false;
}

public class Console
{
    private static readonly Dictionary<string, Action<string[]>> s_commands = new Dictionary<string, Action<string[]>>();
    public static Console instance;
    public bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;
    public static void AddCommand(string name, Action<string[]> run) => s_commands[name] = run;
    public void Print(string text) => System.Console.WriteLine(text);

    // What the player types: the command's name, then its arguments.
    public void TryRunCommand(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (s_commands.TryGetValue(words[0], out var run)) run(words.Skip(1).ToArray());
        else Print("Unknown command " + words[0]);
    }
}

public class Chat
{
    public static Chat instance;
    public bool m_hasFocus;

    public bool HasFocus() => m_hasFocus;
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

// The game's texts: a table of words for each language; '$word' tokens are looked up in the selected
// language, then in English, and kept as they are when neither has them.
public class Localization
{
    public static readonly Localization instance = new Localization();
    private readonly Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    public void AddWord(string language, string key, string value)
    {
        if (!m_words.TryGetValue(language, out var words)) m_words[language] = words = new Dictionary<string, string>();
        words[key] = value;
    }

    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => Translate(m_language, m.Groups[1].Value) ?? Translate("English", m.Groups[1].Value) ?? m.Value);

    private string Translate(string language, string key) =>
        m_words.TryGetValue(language, out var words) && words.TryGetValue(key, out var word) ? word : null;
}
