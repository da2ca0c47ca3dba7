using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace RuneTraps
{
    // The staff's spell: traces the selected rune on the ground where the caster aims, and keeps
    // each caster's runes in order so the oldest goes past the limit.
    internal static class RuneSpell
    {
        private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        private static readonly Dictionary<ZDOID, List<GameObject>> Runes = new Dictionary<ZDOID, List<GameObject>>();

        public static void PlaceRune(Humanoid character, ItemDrop.ItemData weapon)
        {
            // No ground within range, no rune.
            if (!Physics.Raycast(character.GetEyePoint(), character.GetLookDir(), out var hit,
                    RuneTrapsPlugin.Range.Value, GroundMask))
            {
                return;
            }

            var rune = Object.Instantiate(PrefabManager.Instance.GetPrefab(RuneTrapsPlugin.RunePrefabName),
                hit.point, Quaternion.identity);
            var zdo = rune.GetComponent<ZNetView>().GetZDO();
            var caster = character.GetZDOID();
            zdo.Set(RuneTrap.KeyKind, RuneKinds.Get(RuneTrapsPlugin.SelectedKind.Value).Index);
            zdo.Set(RuneTrap.KeyBorn, ZNet.instance.GetTime().Ticks);
            zdo.Set(RuneTrap.KeyMult, RuneStaffUpgrades.Potency(weapon.m_quality));
            zdo.Set(RuneTrap.KeyCasterUser, caster.UserID);
            zdo.Set(RuneTrap.KeyCasterId, (long)caster.ID);

            if (!Runes.TryGetValue(caster, out var runes))
            {
                Runes[caster] = runes = new List<GameObject>();
            }
            // Runes that already fired or expired are gone and don't count.
            runes.RemoveAll(r => r == null);
            runes.Add(rune);
            while (runes.Count > RuneTrapsPlugin.MaxRunes.Value)
            {
                ZNetScene.instance.Destroy(runes[0]);
                runes.RemoveAt(0);
            }
        }
    }
}
