/*
 * Temporarily lowers every item price of the open trader while the store list is filled, the buy
 * button is updated or an item is bought, then puts the recorded prices back in a Harmony
 * finalizer. A depth counter makes nested calls share one swap: only the outermost Enter records
 * and discounts, and only the outermost Exit restores. Buying and selling compare the player's
 * coins before and after the call to raise the trading skill, and selling adds skill-scaled bonus
 * coins.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Torrodex.Core;

namespace Torrodex.Feats;

// TRADING: -15% on purchases when fully trained, +15% on sales.
// StoreGui reads m_item.m_price on every refresh, so the price is briefly
// swapped with no prefab (and no save) modified.

internal static class Trade
{
    private static int s_depth;
    private static Trader s_trader;

    // A discount never yields a free item.
    internal static int Discounted(int price, float f)
    {
        // Prices of 0 or 1 pass through unchanged; otherwise the factor is clamped to 0..1 and the
        // rounded result is never below 1, e.g. price 20 with a 15% cut gives 17.
        return price <= 1 ? price : Mathf.Max(1, Mathf.RoundToInt(price * (1f - Tuning.BuyCheaperAt100 * Mathf.Clamp01(f))));
    }

    private static void Enter(StoreGui gui)
    {
        // The depth is incremented even on an early return, so every Exit decrement stays balanced
        // and nested calls never discount already discounted prices.
        if (s_depth++ > 0 || gui == null || gui.m_trader == null) return;
        float f = TorrodexSkills.LocalFactor(SkillId.Trading);
        // With no skill, s_trader stays null and Exit restores nothing.
        if (f <= 0f) return;
        s_trader = gui.m_trader;
        s_prices.Clear();
        // s_prices is kept index-aligned with m_items so Exit can restore by position.
        foreach (var item in s_trader.m_items) { s_prices.Add(item.m_price); item.m_price = Discounted(item.m_price, f); }
    }

    private static void Exit()
    {
        if (--s_depth > 0 || s_trader == null) return;
        // Both counts bound the loop in case the item list changed size during the call.
        for (int i = 0; i < s_trader.m_items.Count && i < s_prices.Count; i++) s_trader.m_items[i].m_price = s_prices[i];
        s_trader = null;
        s_prices.Clear();
    }
    private static readonly List<int> s_prices = new List<int>();

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.FillList))]
    private static class PricesInList
    {
        private static void Prefix(StoreGui __instance) => Enter(__instance);
        /// <summary>
        /// A finalizer also runs when the patched method throws, so the original prices are still
        /// restored.
        /// </summary>
        private static void Finalizer() => Exit();
    }
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.UpdateBuyButton))]
    private static class PricesForButton
    {
        private static void Prefix(StoreGui __instance) => Enter(__instance);
        private static void Finalizer() => Exit();
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.BuySelectedItem))]
    private static class Buy
    {
        private static void Prefix(StoreGui __instance, out int __state)
        {
            __state = __instance.GetPlayerCoins();
            Enter(__instance);
        }
        private static void Finalizer() => Exit();

        private static void Postfix(StoreGui __instance, int __state)
        {
            int spent = __state - __instance.GetPlayerCoins();
            if (spent > 0) TorrodexSkills.RaiseLocal(SkillId.Trading, spent * Tuning.TradePointsPerCoin);
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.SellItem))]
    private static class Sell
    {
        private static void Prefix(StoreGui __instance, out int __state) => __state = __instance.GetPlayerCoins();

        private static void Postfix(StoreGui __instance, int __state)
        {
            var p = Player.m_localPlayer;
            int got = __instance.GetPlayerCoins() - __state;
            if (p == null || got <= 0) return;
            // Only the amount above the coins already received is added to the inventory.
            int extra = Tuning.MoreAmount(got, Tuning.SellMoreAt100, TorrodexSkills.LocalFactor(SkillId.Trading), Random.value) - got;
            if (extra > 0 && __instance.m_coinPrefab != null) p.GetInventory().AddItem(__instance.m_coinPrefab.gameObject, extra);
            // Skill gain counts the bonus coins as well as the base sale.
            TorrodexSkills.RaiseLocal(SkillId.Trading, (got + extra) * Tuning.TradePointsPerCoin);
        }
    }
}
