/*
 * Credits crafting to the local player through two hooks that share static state. The DoCrafting
 * prefix stores the recipe and craft count, and ConsumeResources, when it runs while that recipe
 * is stored, marks the craft as paid for and may refund part of any linen thread or jute
 * requirement while raising Spinning. Back in the DoCrafting postfix, a paid mead base craft
 * raises Brewing, and the finalizer then clears the recipe.
 */
using HarmonyLib;
using Torrodex.Core;
using UnityEngine;

namespace Torrodex.Feats;

/// <summary>
/// Brewing (crafting a mead base) and Spinning (a chance to keep some of the
/// thread a recipe uses).
/// </summary>
internal static class Crafting
{
    private static Recipe s_recipe;
    private static int s_multi;
    private static bool s_consumed;

    internal static bool IsMeadBase(string prefab) => prefab != null
        && (prefab.StartsWith("MeadBase") || prefab == "BarleyWineBase");

    // linen thread and the jute cloths
    internal static bool IsCloth(string prefab) =>
        prefab == "LinenThread" || (prefab != null && prefab.StartsWith("Jute"));

    // remembers the recipe being crafted, so the resource hook below knows a craft is running
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    private static class Craft
    {
        private static void Prefix(InventoryGui __instance)
        {
            s_recipe = __instance.m_craftRecipe;
            // Brewing scales with this count: five bases in one multi-craft pay five times the
            // base points.
            s_multi = __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1;
            s_consumed = false;
        }

        private static void Postfix(Player player)
        {
            Recipe r = s_recipe;
            // Without s_consumed, a DoCrafting call during which ConsumeResources never ran would
            // still pay Brewing.
            if (r == null || r.m_item == null || !s_consumed || player != Player.m_localPlayer) return;
            if (IsMeadBase(r.m_item.name)) TorrodexSkills.Raise(player, SkillId.Brewing, Tuning.BrewPointsCraftBase * s_multi);
        }

        /// <summary>
        /// A finalizer runs even if DoCrafting throws, so a stale recipe cannot make later resource
        /// use count as a craft.
        /// </summary>
        private static void Finalizer() { s_recipe = null; }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    private static class Thrifty
    {
        private static void Postfix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier)
        {
            if (s_recipe == null || __instance != Player.m_localPlayer) return;
            s_consumed = true;
            float s = TorrodexSkills.Factor(__instance, SkillId.Spinning);
            bool cloth = false;
            foreach (Piece.Requirement r in requirements)
            {
                if (r.m_resItem == null || !IsCloth(r.m_resItem.name)) continue;
                // For example, 2 thread per craft times 3 crafts gives 6.
                int full = r.GetAmount(qualityLevel) * Mathf.Max(1, multiplier);
                if (full <= 0) continue;
                cloth = true;
                // MoreAmount gives the raised total, so subtracting full leaves only the refund.
                int extra = Tuning.MoreAmount(full, Tuning.WeaveSavedAt100, s, Random.value) - full;
                if (extra > 0)
                {
                    __instance.GetInventory().AddItem(r.m_resItem.gameObject, extra);
                    __instance.Message(MessageHud.MessageType.TopLeft,
                        Lang.T("torrodex_msg_thread_saved", extra, Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name)));
                }
            }
            // Paid whenever a cloth requirement was used, even if nothing was refunded.
            if (cloth) TorrodexSkills.Raise(__instance, SkillId.Spinning, Tuning.WeavePointsCraft * Mathf.Max(1, multiplier));
        }
    }
}
