/*
 * Applies skill effects at fermenters, smelter-type machines, beehives and fireplaces by patching
 * the game's classes with Harmony. When a player fills or harvests a station, the owning client
 * copies that player's skill factor onto the station's ZDO, and for smelter-type machines also the
 * player's ID. Later patches read those values back to shorten work times, refund fuel or roll for
 * extra output, so the bonus follows whoever loaded the station and every client reading the ZDO
 * sees the same value. Points go through Shared.Raise to the earning player's client. Smelter and
 * hive timing fields are changed only for the span of one update call, and a finalizer puts the
 * original back.
 */
using System.Collections.Generic;
using Torrodex.Core;
using HarmonyLib;
using UnityEngine;

namespace Torrodex.Feats
{
    /// <summary>Skill effects at fermenters, smelting machines, hives and fireplaces.</summary>
    internal static class Stations
    {
        // ------------------------------------------------------------ who's at it

        static readonly int KeySkill  = "torrodex_station_skill".GetStableHashCode();
        /// <summary>
        /// ZDO long holding the GetPlayerID of whoever last loaded a smelter-type machine. It is
        /// read back when a product comes out.
        /// </summary>
        static readonly int KeyFiller = "torrodex_station_filler".GetStableHashCode();
        /// <summary>
        /// True only while SmeltExtra calls QueueProcessed a second time, so that nested call
        /// neither pays points again nor rolls for yet another extra.
        /// </summary>
        static bool s_inExtra;

        /// <summary>
        /// Returns the loader's factor stored on the station, clamped to 0..1. It is 0 when the
        /// view is invalid or nothing was stored.
        /// </summary>
        static float StationSkill(ZNetView nview)
        {
            if (nview == null || !nview.IsValid()) return 0f;
            return Mathf.Clamp01(nview.GetZDO().GetFloat(KeySkill, 0f));
        }

        static void SetStationSkill(ZNetView nview, float f)
        {
            // Only the owner writes; on any other client this returns without effect.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // Skips the write when the stored value is already about the same, so repeated loading
            // by the same player leaves the ZDO untouched.
            if (!Mathf.Approximately(nview.GetZDO().GetFloat(KeySkill, 0f), f))
                nview.GetZDO().Set(KeySkill, f);
        }

        /// <summary>Which skill a smelter-like machine belongs to. They are all
        /// the same class; the prefab says what it is smelting.</summary>
        internal static SkillId? SkillOf(Smelter s)
        {
            // Any prefab not listed, including others built on Smelter, gets null, and each patch
            // below then leaves that machine alone.
            switch (Utils.GetPrefabName(s.gameObject))
            {
                case "piece_spinningwheel": return SkillId.Spinning;
                case "smelter":
                case "charcoal_kiln":
                case "blastfurnace":
                case "eitrrefinery":
                case "piece_FrostKiln":     return SkillId.Smelting;
                default:                    return null;
            }
        }

        // The Smelter has no filler field - its QueueProcessed is told only the
        // ore name, so who loaded it is remembered on its own ZDO instead for the
        // moment the product pops out, which can be minutes later.

        static void SetFiller(ZNetView nview, Player p)
        {
            // A null player leaves the previous filler in place, so points can still go to whoever
            // loaded before.
            if (p != null && nview != null && nview.IsValid() && nview.IsOwner())
                nview.GetZDO().Set(KeyFiller, p.GetPlayerID());
        }

        // Skill points for each finished product.
        internal static float PointsPerProduct(Smelter s)
        {
            // Prefabs not listed here, namely smelter, blast furnace and eitr refinery, fall
            // through to the bar rate.
            switch (Utils.GetPrefabName(s.gameObject))
            {
                case "piece_spinningwheel": return Tuning.SpinPointsThread;
                case "charcoal_kiln":       return Tuning.SmeltPointsCoal;
                case "piece_FrostKiln":     return Tuning.SmeltPointsFrost;
                default:                    return Tuning.SmeltPointsBar;
            }
        }

        // ---------------------------------------------------------- Fermenter

        [HarmonyPatch(typeof(Fermenter), "RPC_AddItem")]
        static class BrewFill
        {
            /// <summary>
            /// Records whether the fermenter was empty before the add, so only an add onto an empty
            /// fermenter sets the batch's skill.
            /// </summary>
            static void Prefix(Fermenter __instance, out bool __state)
                => __state = __instance.GetStatus() == Fermenter.Status.Empty;

            static void Postfix(Fermenter __instance, long sender, bool __state)
            {
                // Also requires the fermenter to be non-empty afterwards, which tells an accepted
                // add from a rejected one.
                if (!__state || !__instance.m_nview.IsOwner() || __instance.GetStatus() == Fermenter.Status.Empty) return;
                // PlayerOf returns null when no loaded player belongs to the sender. Factor then
                // gives 0, which is written and clears any earlier value.
                Player p = Shared.PlayerOf(sender);
                SetStationSkill(__instance.m_nview, Shared.Factor(p, SkillId.Brewing));
            }
        }

        [HarmonyPatch(typeof(Fermenter), "GetFermentationTime")]
        static class BrewFaster
        {
            static void Postfix(Fermenter __instance, ref double __result)
            {
                // Leaves non-positive times alone. Because f is read from the ZDO, every client
                // with the same ZDO computes the same shortened time.
                if (__result <= 0 || !Cfg.Enabled(SkillId.Brewing)) return;
                float f = StationSkill(__instance.m_nview);
                // Divides by Tuning.Shorter(1, BrewFasterAt100, f) to shorten the brew time.
                if (f > 0f) __result = __result / Tuning.Shorter(1f, Tuning.BrewFasterAt100, f);
            }
        }

        /// Extra bottles planned at the tap, per fermenter.
        static readonly Dictionary<Fermenter, int> s_extraBottles = new Dictionary<Fermenter, int>();
        /// <summary>
        /// Running totals of extra bottles rolled at the tap and actually spawned; nothing here
        /// resets them.
        /// </summary>
        internal static int ExtraPlanned, ExtraSpawned;

        [HarmonyPatch(typeof(Fermenter), "RPC_Tap")]
        static class BrewTap
        {
            /// <summary>
            /// Counts only on the owner and only when the batch is ready, so any other tap plans no
            /// bottle and pays no points.
            /// </summary>
            static void Prefix(Fermenter __instance, out bool __state)
                => __state = __instance.m_nview.IsOwner() && __instance.GetStatus() == Fermenter.Status.Ready;

            static void Postfix(Fermenter __instance, long sender, bool __state)
            {
                if (!__state) return;
                Player p = Shared.PlayerOf(sender);
                float f = Shared.Factor(p, SkillId.Brewing);
                // Uses the tapper's current factor, which may differ from the filler's factor
                // stored on the station. At most one extra bottle is planned per tap.
                s_extraBottles[__instance] = UnityEngine.Random.value < Tuning.Chance(Tuning.BrewExtraBottleChance, f) ? 1 : 0;
                ExtraPlanned += s_extraBottles[__instance];
                // Clears the stored factor so the next batch runs at normal speed until someone
                // fills it again.
                SetStationSkill(__instance.m_nview, 0f);
                // Points for both filling and tapping go to the tapper, not to whoever filled the
                // fermenter.
                Shared.Raise(p, SkillId.Brewing, Tuning.BrewPointsFill + Tuning.BrewPointsTap);
            }
        }

        [HarmonyPatch(typeof(Fermenter), "DelayedTap")]
        static class BrewExtraBottle
        {
            static void Postfix(Fermenter __instance)
            {
                // Only a fermenter given a plan by BrewTap on this client gets past here. The
                // entry is removed before the conversion check, so a failed lookup leaves nothing
                // behind for the next tap.
                if (!s_extraBottles.TryGetValue(__instance, out int extra)) return;
                s_extraBottles.Remove(__instance);
                Fermenter.ItemConversion conv = __instance.GetItemConversion(__instance.m_delayedTapItem);
                if (conv == null || conv.m_to == null) return;
                for (int i = 0; i < extra; i++)
                {
                    // Each extra is a copy of the conversion's product, placed half a unit above
                    // the output point and passed to OnCreateNew.
                    ItemDrop.OnCreateNew(Object.Instantiate(conv.m_to,
                        __instance.m_outputPoint.position + Vector3.up * 0.5f, Quaternion.identity), false);
                    ExtraSpawned++;
                }
            }
        }

        // ------------------------------------------------------------ Smelter

        [HarmonyPatch(typeof(Smelter), "RPC_AddOre")]
        static class SmeltAddOre
        {
            /// <summary>
            /// Queue size before the add, or -1 on non-owners so the postfix does nothing there.
            /// </summary>
            static void Prefix(Smelter __instance, out int __state)
                => __state = __instance.m_nview.IsOwner() ? __instance.GetQueueSize() : -1;

            static void Postfix(Smelter __instance, long sender, int __state)
            {
                // A growing queue means the ore was accepted; a rejected add leaves the size
                // unchanged, and nothing is recorded.
                if (__state < 0 || __instance.GetQueueSize() <= __state) return;
                SkillId? skill = SkillOf(__instance);
                if (skill == null) return;
                Player p = Shared.PlayerOf(sender);
                // The latest adder overwrites both skill and filler, so a shared machine's bonus
                // and points follow whoever put ore in last.
                SetStationSkill(__instance.m_nview, Shared.Factor(p, (SkillId)skill));
                SetFiller(__instance.m_nview, p);
            }
        }

        [HarmonyPatch(typeof(Smelter), "RPC_AddFuel")]
        static class SmeltAddFuel
        {
            /// <summary>
            /// Non-owners get float.MaxValue, which fuel never exceeds, so their postfix returns at
            /// once.
            /// </summary>
            static void Prefix(Smelter __instance, out float __state)
                => __state = __instance.m_nview.IsOwner() ? __instance.GetFuel() : float.MaxValue;
            static void Postfix(Smelter __instance, long sender, float __state)
            {
                if (__instance.GetFuel() <= __state) return;
                // Fuel counts as loading only for smelting machines with no ore slot (m_maxOre of
                // zero or less). Machines that take ore record their loader in SmeltAddOre.
                if (SkillOf(__instance) != SkillId.Smelting || __instance.m_maxOre > 0) return;
                Player p = Shared.PlayerOf(sender);
                SetStationSkill(__instance.m_nview, Shared.Factor(p, SkillId.Smelting));
                SetFiller(__instance.m_nview, p);
            }
        }

        /// Faster work and a little less fuel for it.
        [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
        static class SmeltFaster
        {
            static void Prefix(Smelter __instance, out Vector3 __state)
            {
                // The Vector3 carries three floats: x is the original seconds per product, y the
                // fuel before the update, z the factor. x is filled before any check, so the
                // finalizer restores it on every client; z stays 0 unless the owner applies a
                // bonus.
                __state = new Vector3(__instance.m_secPerProduct, 0f, 0f);
                if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
                SkillId? skill = SkillOf(__instance);
                if (skill == null || !Cfg.Enabled((SkillId)skill)) return;
                float f = StationSkill(__instance.m_nview);
                if (f <= 0f) return;
                __state = new Vector3(__state.x, __instance.GetFuel(), f);
                // Spinning wheels and smelting machines each have their own shortest time at full
                // skill.
                float min = (SkillId)skill == SkillId.Spinning ? Tuning.SpinFasterAt100 : Tuning.SmeltFasterAt100;
                __instance.m_secPerProduct = Tuning.Shorter(__state.x, min, f);
            }

            // Part of the fuel spent during the work is given back.
            static void Postfix(Smelter __instance, Vector3 __state)
            {
                // Nothing is refunded when the prefix applied no bonus or the machine holds no
                // fuel.
                if (__state.z <= 0f || __instance.m_maxFuel <= 0) return;
                float spent = __state.y - __instance.GetFuel();
                // Example: fuel of 10 before and 8 after means 2 spent. If SmeltFuelSavedAt100
                // were 0.25 and the factor 0.5, then 0.25 goes back, leaving 8.25. Only a drop in
                // fuel is refunded.
                if (spent > 0f) __instance.SetFuel(__instance.GetFuel() + spent * Tuning.SmeltFuelSavedAt100 * __state.z);
            }

            /// <summary>
            /// Runs even when the update throws, so the shortened time never stays on the machine.
            /// </summary>
            static void Finalizer(Smelter __instance, Vector3 __state)
                => __instance.m_secPerProduct = __state.x;
        }

        /// The product comes out; now and then there is another one, for
        /// the same fuel. Worked by re-raising the queue through the game's own
        /// handler - the game counts the second one as it counts the first.
        [HarmonyPatch(typeof(Smelter), "QueueProcessed")]
        static class SmeltExtra
        {
            static void Postfix(Smelter __instance, string ore)
            {
                // The nested call below passes through this postfix as well; returning here keeps
                // it from paying points twice or rolling again.
                if (s_inExtra) return;
                SkillId? skill = SkillOf(__instance);
                if (skill == null || !Cfg.Enabled((SkillId)skill)) return;
                // 0 when no filler was recorded. Player.GetPlayer may give null for someone not
                // present, and Raise ignores a null player.
                long filler = __instance.m_nview.GetZDO().GetLong(KeyFiller, 0L);
                if (filler != 0L)
                    Shared.Raise(Player.GetPlayer(filler), (SkillId)skill, PointsPerProduct(__instance));
                // The chance uses the factor stored on the station, not the filler's current one.
                float chance = Tuning.Chance((SkillId)skill == SkillId.Spinning ? Tuning.SpinExtraChance : Tuning.SmeltExtraChance,
                    StationSkill(__instance.m_nview));
                // Example: with a chance of 0.1, any roll of 0.1 or more ends here, so about one
                // product in ten is doubled.
                if (UnityEngine.Random.value >= chance) return;
                s_inExtra = true;
                // Runs the game's own handler again for the same ore, so the extra product is made
                // and counted like the first. The finally block clears the flag even if that call
                // throws.
                try { __instance.QueueProcessed(ore); }
                finally { s_inExtra = false; }
            }
        }

        // ------------------------------------------------------------ bees

        /// Every Beehive but the bird nest is a hive.
        internal static bool IsHive(Beehive b)
            => Utils.GetPrefabName(b.gameObject) != "piece_birdnest";

        [HarmonyPatch(typeof(Beehive), "RPC_Extract")]
        static class BeeHarvest
        {
            /// <summary>
            /// Honey count before the harvest, or 0 for non-owners and bird nests, so only an owned
            /// hive harvest goes on.
            /// </summary>
            static void Prefix(Beehive __instance, out int __state)
                => __state = __instance.m_nview.IsOwner() && IsHive(__instance) ? __instance.GetHoneyLevel() : 0;

            static void Postfix(Beehive __instance, long caller, int __state)
            {
                if (__state <= 0) return;
                Player p = Shared.PlayerOf(caller);
                float f = Shared.Factor(p, SkillId.Beekeeping);
                // The harvester's factor then sets the hive's speed until the next harvest.
                SetStationSkill(__instance.m_nview, f);
                // Points scale with the honey taken; for example, 3 honey give three times
                // BeePointsHoney.
                Shared.Raise(p, SkillId.Beekeeping, Tuning.BeePointsHoney * __state);
                int extra = 0;
                for (int i = 0; i < __state; i++)
                    if (UnityEngine.Random.value < Tuning.Chance(Tuning.HoneyExtraChance, f)) extra++;
                for (int i = 0; i < extra; i++)
                {
                    // Each extra is scattered within half a unit sideways and raised 0.25 units
                    // per honey taken plus its own index; with 4 honey the first extra sits 1.0
                    // up.
                    Vector2 c = UnityEngine.Random.insideUnitCircle * 0.5f;
                    // The stack size goes through Game.ScaleDrops, so the game's drop scaling
                    // applies to the extras as well.
                    Object.Instantiate(__instance.m_honeyItem,
                            __instance.m_spawnPoint.position + new Vector3(c.x, 0.25f * (__state + i), c.y), Quaternion.identity)
                        .GetComponent<ItemDrop>()?.SetStack(Game.instance.ScaleDrops(__instance.m_honeyItem.m_itemData, 1));
                }
            }
        }

        [HarmonyPatch(typeof(Beehive), "UpdateBees")]
        static class BeesFaster
        {
            static void Prefix(Beehive __instance, out float __state)
            {
                __state = __instance.m_secPerUnit;
                // Bird nests and a disabled skill keep the normal rate. The finalizer restores
                // m_secPerUnit in every case.
                if (!Cfg.Enabled(SkillId.Beekeeping) || !IsHive(__instance)) return;
                float f = StationSkill(__instance.m_nview);
                if (f > 0f) __instance.m_secPerUnit = Tuning.Shorter(__state, Tuning.BeesFasterAt100, f);
            }
            /// <summary>
            /// Always restores the saved rate, so the shortened one lasts only for this call.
            /// </summary>
            static void Finalizer(Beehive __instance, float __state)
                => __instance.m_secPerUnit = __state;
        }

        // ---------------------------------------------------------- Fireplace

        [HarmonyPatch(typeof(Fireplace), "RPC_AddFuel")]
        static class FireFuel
        {
            /// <summary>Credits camp life with the wood a player puts in: a
            /// small pay per piece, plus up to half a piece more fuel, capped at
            /// the fire's maximum.</summary>
            static void Prefix(Fireplace __instance, out float __state)
                => __state = __instance.m_nview.IsOwner() ? __instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : float.MaxValue;
            /// <summary>
            /// Fuel must have risen above the owner's level before the add; non-owners stored
            /// float.MaxValue and return.
            /// </summary>
            static void Postfix(Fireplace __instance, long sender, float __state)
            {
                ZDO z = __instance.m_nview.GetZDO();
                if (z == null || z.GetFloat(ZDOVars.s_fuel, 0f) <= __state) return;
                Player p = Shared.PlayerOf(sender);
                Shared.Raise(p, SkillId.CampLife, Tuning.CampPointsFuel);
                // Extra fuel scales with the filler's camp life factor. For example, if
                // FireLongerAt100 were 0.5, a factor of 0.4 adds 0.2 on top of the piece put in,
                // with the total capped at m_maxFuel.
                float f = Tuning.FireLongerAt100 * Shared.Factor(p, SkillId.CampLife);
                if (f > 0f) z.Set(ZDOVars.s_fuel, Mathf.Min(z.GetFloat(ZDOVars.s_fuel, 0f) + f, __instance.m_maxFuel));
            }
        }
    }
}
