/*
 * Harmony patches that award lore, camp, drinking and food skills to the local player and use
 * those skills to scale outcomes. Nearly every patch first checks for Player.m_localPlayer. The
 * mead path spans three patches in call order: Drink.Prefix sets s_drinking, MeadTime reads it
 * while ConsumeItem adds the mead's effect, and Drink.Postfix clears it. KindOf and LoverFactor
 * are shared by Eat, which grants points and stretches food time, and MoreFromFood, which raises
 * the food totals.
 */
using HarmonyLib;
using Torrodex.Core;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Torrodex.Feats
{
    // The day-to-day of being alive at all: camp, dream, rune, meal, mead.
    internal static class Living
    {
        // Reading — runestone and vegvísir. Vegvísir reads are remembered in the player's custom data.

        const string VegvisirKey = "torrodex_vegvisirs";
        /// <summary>
        /// Runestone positions, rounded, mapped to the Time.time of the last credited read. It
        /// lives only for the session; a read within 600 seconds at the same key earns nothing.
        /// </summary>
        static readonly Dictionary<Vector3Int, float> s_lastRead = new();
        /// <summary>
        /// Food kinds keyed by the shared name token and never evicted. A lookup that finds no
        /// prefab returns None without caching, so it is retried next time.
        /// </summary>
        static readonly Dictionary<string, FoodKind> s_kinds = new();
        /// <summary>
        /// FoodKind is used as bit flags; these are the single bits tested with (kind &amp;
        /// single).
        /// </summary>
        static readonly FoodKind[] Singles = { FoodKind.Meat, FoodKind.Fish, FoodKind.Greens, FoodKind.Bread, FoodKind.Stew };

        [HarmonyPatch(typeof(Player), nameof(Player.AddKnownText))]
        static class NewLore
        {
            /// <summary>
            /// Evaluated before the original adds the label, so __state is true only for a text the
            /// local player has never seen; repeated texts earn nothing.
            /// </summary>
            static void Prefix(Player __instance, string label, out bool __state)
                => __state = __instance == Player.m_localPlayer && !__instance.m_knownTexts.ContainsKey(label);
            static void Postfix(Player __instance, bool __state)
            {
                if (__state) TorrodexSkills.Raise(__instance, SkillId.RuneLore, Tuning.RunePointsNewText);
            }
        }

        [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
        static class ReadStone
        {
            static void Postfix(RuneStone __instance, Humanoid character, bool hold)
            {
                // Held interactions are skipped, so only a plain press counts as a read.
                if (hold || character is not Player p || p != Player.m_localPlayer) return;
                if (string.IsNullOrEmpty(__instance.m_label)) return;
                var pos = __instance.transform.position;
                // Rounding to whole units, so (10.4, 3.6, 7.2) becomes (10, 4, 7) and small float
                // drift still hits the same entry.
                var key = new Vector3Int(Mathf.RoundToInt(pos.x), Mathf.RoundToInt(pos.y), Mathf.RoundToInt(pos.z));
                if (s_lastRead.TryGetValue(key, out float t) && Time.time - t < 600f) return;
                s_lastRead[key] = Time.time;
                TorrodexSkills.Raise(p, SkillId.RuneLore, Tuning.RunePointsReread);
            }
        }

        [HarmonyPatch(typeof(Vegvisir), nameof(Vegvisir.Interact))]
        static class ReadVegvisir
        {
            static void Postfix(Vegvisir __instance, Humanoid character, bool hold)
            {
                if (hold || character is not Player p || p != Player.m_localPlayer) return;
                var pos = __instance.transform.position;
                // Only x and z form the key, for example "120,-45". The list is kept in the
                // player's custom data, so it travels with the player rather than the session.
                string key = Mathf.RoundToInt(pos.x) + "," + Mathf.RoundToInt(pos.z);
                p.m_customData.TryGetValue(VegvisirKey, out var known);
                known ??= "";
                // Splitting first compares whole keys, so "12,4" is not found inside "112,45".
                if (known.Split(';').Contains(key)) return;
                // The first entry is stored without a leading separator, so Split never yields an
                // empty key.
                p.m_customData[VegvisirKey] = known.Length == 0 ? key : known + ";" + key;
                TorrodexSkills.Raise(p, SkillId.RuneLore, Tuning.RunePointsVegvisir);
            }
        }

        [HarmonyPatch(typeof(SleepText), nameof(SleepText.ShowDreamText))]
        static class Dream
        {
            static void Postfix(SleepText __instance)
            {
                // Points only when the dream field is enabled and actually carries text.
                if (__instance.m_dreamField == null || !__instance.m_dreamField.enabled || string.IsNullOrEmpty(__instance.m_dreamField.text)) return;
                TorrodexSkills.RaiseLocal(SkillId.RuneLore, Tuning.RunePointsDream);
            }
        }

        // Every skill learns a little faster the more a man can read.
        static bool s_raising;
        [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
        static class LearnFaster
        {
            static void Prefix(Player __instance, ref float value)
            {
                // s_raising is set while the factor is looked up, so any RaiseSkill reached from
                // inside that lookup is not multiplied a second time. With a tuning of 0.2 and a
                // rune lore factor of 0.5, value grows by 10%.
                if (s_raising || __instance != Player.m_localPlayer) return;
                s_raising = true; // our skills raise through this method too
                try { value *= 1f + Tuning.LearnFasterAt100 * TorrodexSkills.Factor(__instance, SkillId.RuneLore); }
                finally { s_raising = false; }
            }
        }

        // Sleep in a bed and wake rested. The game sets the rested time; the knowledge stretches it.
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
        static class LongerRested
        {
            /// <summary>
            /// The rested time before UpdateTTL runs is saved so the postfix can tell whether the
            /// game just set it.
            /// </summary>
            static void Prefix(SE_Rested __instance, out float __state) => __state = __instance.m_ttl;
            static void Postfix(SE_Rested __instance, float __state)
            {
                // Stretching only when the TTL changed keeps the bonus from compounding on calls
                // that leave it untouched.
                if (__instance.m_character != Player.m_localPlayer || Mathf.Approximately(__instance.m_ttl, __state)) return;
                __instance.m_ttl *= 1f + Tuning.RestedLongerAt100 * TorrodexSkills.LocalFactor(SkillId.CampLife);
            }
        }

        static float s_restTimer;
        [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
        static class Slept
        {
            // Leaving the bed only — nothing here for the moment of getting in.
            static void Prefix(Player __instance, bool sleep, out bool __state)
                => __state = __instance.m_sleeping && !sleep;
            /// <summary>
            /// __state is true only on the sleeping-to-awake transition, so one night grants points
            /// once.
            /// </summary>
            static void Postfix(Player __instance, bool __state)
            {
                if (__state && __instance == Player.m_localPlayer) TorrodexSkills.Raise(__instance, SkillId.CampLife, Tuning.CampPointsSleep);
            }
        }

        // Time spent resting teaches camp life, checked every five seconds.
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class Resting
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                s_restTimer += Time.deltaTime;
                // The timer runs whether or not the player rests; points follow the real elapsed
                // time, so 5.02 seconds earns the per-minute rate times 5.02/60.
                if (s_restTimer < 5f) return;
                float dt = s_restTimer;
                s_restTimer = 0;
                if (__instance.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting))
                    TorrodexSkills.Raise(__instance, SkillId.CampLife, Tuning.CampPointsPerMinuteResting / 60f * dt);
            }
        }

        // A status effect with a category that restores health, stamina or eitr over time.
        internal static bool IsDraught(StatusEffect se)
            => se is SE_Stats s && !string.IsNullOrEmpty(se.m_category)
               && (s.m_healthOverTime > 0 || s.m_staminaOverTime > 0 || s.m_eitrOverTime > 0);

        /// <summary>
        /// Non-null only between Drink.Prefix and Drink.Postfix, which is when MeadTime acts on it.
        /// </summary>
        static ItemDrop.ItemData s_drinking;

        // Mead and barley wine, recognised by their prefab name.
        internal static bool IsMead(ItemDrop.ItemData item)
        {
            // A null item or one without a drop prefab gives an empty name, which matches neither
            // prefix.
            var name = item?.m_dropPrefab ? item.m_dropPrefab.name : "";
            return name.StartsWith("Mead") || name.StartsWith("BarleyWine");
        }

        // The kinds of food an item counts as, from its prefab and its recipe's ingredients; cached by name.
        internal static FoodKind KindOf(ItemDrop.ItemData item)
        {
            if (item == null) return FoodKind.None;
            string token = item.m_shared.m_name;
            if (s_kinds.TryGetValue(token, out var kind)) return kind;
            string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : null;
            // Fallback for items without a drop prefab: the first ObjectDB prefab whose ItemDrop
            // has the same name token.
            if (prefab == null && ObjectDB.instance)
                prefab = ObjectDB.instance.m_items.FirstOrDefault(g => g != null && g.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == token)?.name;
            if (prefab == null) return FoodKind.None;
            var recipe = ObjectDB.instance ? ObjectDB.instance.GetRecipe(item) : null;
            // The prefab name and the recipe's ingredient prefab names decide the kind; with no
            // recipe, only the prefab name is passed.
            kind = FoodKinds.Of(prefab, recipe?.m_resources.Where(r => r.m_resItem != null).Select(r => r.m_resItem.name));
            s_kinds[token] = kind;
            return kind;
        }

        internal static SkillId SkillOf(FoodKind single)
        {
            switch (single)
            {
                case FoodKind.Meat: return SkillId.MeatLover;
                case FoodKind.Fish: return SkillId.FishLover;
                case FoodKind.Bread: return SkillId.BreadLover;
                case FoodKind.Stew: return SkillId.StewLover;
                // Greens, and any value not listed above, map to GreensLover.
                default: return SkillId.GreensLover;
            }
        }

        // The best of the player's skills among the kinds the food carries.
        internal static float LoverFactor(Player p, FoodKind kind)
        {
            float best = 0f;
            // The strongest matching skill wins: Meat and Bread with factors 0.3 and 0.6 give 0.6.
            // A kind with no single bits gives 0.
            foreach (var single in Singles)
                if ((kind & single) != 0) best = Mathf.Max(best, TorrodexSkills.Factor(p, SkillOf(single)));
            return best;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        static class Drink
        {
            // Remembers the mead being drunk so the effect it adds can be recognised.
            static void Prefix(Player __instance, ItemDrop.ItemData item, out int __state)
            {
                __state = -1;
                if (__instance != Player.m_localPlayer || item == null) return;
                // Only consumables that grant a status effect, restore no food and carry a mead
                // name are remembered.
                if (item.m_shared.m_consumeStatusEffect != null && item.m_shared.m_food <= 0f && IsMead(item)) s_drinking = item;
                // A non-negative __state tells the postfix that the prefix accepted the call.
                __state = __instance.GetInventory().CountItems(item.m_shared.m_name);
            }
            static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result, int __state)
            {
                // Reference equality ties the postfix to the very item instance the prefix
                // remembered.
                bool mead = ReferenceEquals(s_drinking, item);
                s_drinking = null;
                if (!__result || __state < 0 || item == null) return;
                // Only meads whose effect lasts a minute or more teach drinking.
                if (mead && item.m_shared.m_consumeStatusEffect.m_ttl >= 60f)
                    TorrodexSkills.Raise(__instance, SkillId.Drinking, Tuning.DrinkPointsMead);
            }
        }

        // Mead's effects of a minute or more: draughts run shorter, everything else longer.
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        static class MeadTime
        {
            static void Postfix(SEMan __instance, StatusEffect __result)
            {
                // s_drinking is set only during a local mead's ConsumeItem, so effects added any
                // other way are left alone.
                if (s_drinking == null || __result == null || __instance.m_character != Player.m_localPlayer || __result.m_ttl < 60f) return;
                float k = TorrodexSkills.LocalFactor(SkillId.Drinking);
                if (k <= 0f) return;
                // Draughts get a shorter TTL and return early: with a cut of 0.5 and k of 0.4, the
                // TTL is multiplied by 0.8.
                if (IsDraught(__result)) { __result.m_ttl *= 1f - Tuning.PotionCooldownCutAt100 * k; return; }
                __result.m_ttl *= 1f + Tuning.MeadLongerAt100 * k;
            }
        }

        // Eating adds to the skill of each kind of food the meal carries.
        [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
        static class Eat
        {
            static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                if (!__result || __instance != Player.m_localPlayer || item == null) return;
                var kind = KindOf(item);
                if (kind == FoodKind.None) return;
                // The factor is read before this meal's points are raised, so the meal cannot
                // boost itself.
                float boost = LoverFactor(__instance, kind); // read before the mouthful counts
                // Every active food entry with this name is reset to its full burn time,
                // stretched: a 1200-second burn with a tuning of 0.5 and a boost of 0.4 becomes
                // 1440.
                foreach (var f in __instance.m_foods)
                    if (f.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name && boost > 0f)
                        // A connoisseur's kind keeps its flavour longer.
                        f.m_time = item.m_shared.m_foodBurnTime * (1f + Tuning.FoodLongerAt100 * boost);

                var d = item.m_shared;
                // Each kind the meal carries is raised by the same amount; the kind count goes
                // into MealPoints.
                float points = Tuning.MealPoints(d.m_food, d.m_foodStamina, d.m_foodEitr, FoodKinds.Count(kind));
                foreach (var single in Singles)
                    if ((kind & single) != 0) TorrodexSkills.Raise(__instance, SkillOf(single), points);
            }
        }

        // Food the player knows well restores more.
        [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
        static class MoreFromFood
        {
            static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                if (__instance != Player.m_localPlayer) return;
                foreach (var f in __instance.m_foods)
                {
                    if (f.m_item == null) continue;
                    // k is a fraction of each food's own values: a tuning of 0.25 and a factor of
                    // 0.8 give 0.2, so a food worth 50 health adds 10 more.
                    float k = Tuning.FoodMoreAt100 * LoverFactor(__instance, KindOf(f.m_item));
                    if (k <= 0f) continue;
                    hp += f.m_health * k; stamina += f.m_stamina * k; eitr += f.m_eitr * k;
                }
            }
        }
    }
}
