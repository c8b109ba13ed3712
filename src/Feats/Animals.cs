using System.Collections.Generic;
using HarmonyLib;
using Torrodex.Core;
using UnityEngine;

namespace Torrodex.Feats;

/// <summary>
/// Animal Handling, Breeding and Butchery.
/// Animal Handling speeds taming and lets petting heal a tamed animal.
/// Breeding shortens pregnancies, growing up and hatching for the best breeder
/// near by, and may bring a twin. Butchery adds to slaughtered creatures'
/// usual drops, of exactly the meat and hide items they are meant to give.
/// </summary>
internal static class Animals
{
    private const float TameRange = 60f;

    /// <summary>
    /// Kept for the whole session and never cleared, one entry per animal petted.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> s_lastPet = new Dictionary<ZDOID, float>();
    private static float s_lastPetPoints = -1000f;

    // taming runs faster the better a handler near by is
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.DecreaseRemainingTime))]
    private static class TameFaster
    {
        private static void Prefix(Tameable __instance, ref float time)
        {
            // Only the owner of the network object changes the time, so the speed-up is applied
            // once and not on every client.
            if (!Cfg.Enabled(SkillId.AnimalHandling) || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            Vector3 p = __instance.transform.position;
            // The best handler at full skill doubles the time taken off on each call; at skill 0
            // nothing changes.
            time *= 1f + Tuning.TameSpeedAt100 * Shared.Best(p, TameRange, SkillId.AnimalHandling);
            Shared.RaiseNearby(p, TameRange, SkillId.AnimalHandling, Tuning.TamePointsTick);
        }
    }

    // taming done: the handler closest by is paid once
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Tame))]
    private static class TameDone
    {
        /// <summary>
        /// Records whether the creature was still wild, so the postfix pays only for a real change
        /// to tamed.
        /// </summary>
        private static void Prefix(Tameable __instance, out bool __state) =>
            __state = __instance.m_character != null && !__instance.m_character.IsTamed();
        private static void Postfix(Tameable __instance, bool __state)
        {
            if (!__state || __instance.m_character == null || !__instance.m_character.IsTamed()) return;
            Shared.Raise(Player.GetClosestPlayer(__instance.transform.position, 30f), SkillId.AnimalHandling, Tuning.TamePointsDone);
        }
    }

    // petting a tamed animal may heal it — each one once a minute
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    private static class Pet
    {
        private static void Postfix(Tameable __instance, Humanoid user, bool hold, bool alt)
        {
            if (hold || alt || user != Player.m_localPlayer || __instance.m_character == null || !__instance.m_character.IsTamed()) return;
            ZDOID id = __instance.m_character.GetZDOID();
            // The 60-second wait counts per animal, by its ZDOID.
            if (s_lastPet.TryGetValue(id, out float last) && Time.time - last < Tuning.PetHealCooldown) return;
            s_lastPet[id] = Time.time;
            // Petting pays points at most once every 30 seconds, across all animals.
            if (Time.time - s_lastPetPoints >= Tuning.PetPointsCooldown) { s_lastPetPoints = Time.time; TorrodexSkills.Raise(Player.m_localPlayer, SkillId.AnimalHandling, Tuning.TamePointsPet); }
            float bonus = __instance.m_character.GetMaxHealth() * Tuning.Chance(Tuning.PetHealAt100, TorrodexSkills.LocalFactor(SkillId.AnimalHandling));
            var c = __instance.m_character;
            // Heals only when the share comes to at least 1 point and the animal is hurt.
            if (bonus >= 1f && c.GetHealth() < c.GetMaxHealth()) c.Heal(bonus, showText: true);
        }
    }

    // a breeder near by changes the pregnancy chance and shortens the wait, and may bring a twin
    [HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
    private static class Breed
    {
        // the original chance and duration go back once the call is done
        private struct State { public float Chance; public float Duration; public float Skill; public bool Due; }

        // the best breeder within 30 m scales the chance and shortens the pregnancy
        private static void Prefix(Procreation __instance, out State __state)
        {
            // The original values are captured before any early return, so the finalizer always
            // has values to put back.
            __state = new State { Chance = __instance.m_pregnancyChance, Duration = __instance.m_pregnancyDuration };
            if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            if (!Cfg.Enabled(SkillId.Breeding)) return;
            float s = Shared.Best(__instance.transform.position, Tuning.BreedRange, SkillId.Breeding);
            __state.Skill = s;
            // A best breeder at full skill halves the stored pregnancy chance, e.g. 0.5 becomes
            // 0.25.
            __instance.m_pregnancyChance = __state.Chance * (1f - Tuning.BreedFailCutAt100 * s);
            __instance.m_pregnancyDuration = Tuning.Shorter(__state.Duration, Tuning.PregnancyShorterAt100, s);
            // a due pregnancy gives birth in this call — only a true birth is rewarded
            __state.Due = __instance.IsPregnant() && __instance.IsDue();
        }

        private static void Postfix(Procreation __instance, State __state)
        {
            // Due and no longer pregnant afterwards means this call gave the birth.
            if (!__state.Due || __instance.IsPregnant()) return;
            // the first birth is there — luck may add a twin of the same kind
            Vector3 at = __instance.transform.position;
            if (__instance.m_offspring != null && __instance.m_offspring.GetComponent<Character>() != null)
                Shared.RaiseNearby(at, Tuning.BreedRange, SkillId.Breeding, Tuning.BreedPointsBirth);
            ZDO mine = __instance.m_nview.GetZDO();
            // The flag marks the birth just made as the twin, so a twin never brings another twin.
            if (mine.GetBool(KeyTwin, false)) { mine.Set(KeyTwin, false); return; }
            if (Random.value >= Tuning.Chance(Tuning.TwinChance, __state.Skill)) return;
            // No twin when the parents and young near by already reach the creature limit.
            if (SpawnSystem.GetNrOfInstances(__instance.m_myPrefab, at, __instance.m_totalCheckRange, false, false)
                + SpawnSystem.GetNrOfInstances(__instance.m_offspringPrefab, at, __instance.m_totalCheckRange, false, false)
                >= __instance.m_maxCreatures) return;
            mine.Set(KeyTwin, true);
            // backdated one second more than the pregnancy lasts — the twin is due at once
            mine.Set(ZDOVars.s_pregnant,
                (ZNet.instance.GetTime().AddSeconds(-__state.Duration - 1f)).Ticks);
        }

        private static void Finalizer(Procreation __instance, State __state)
        {
            // Runs even when the original method throws, so the shortened values never stay on the
            // component.
            __instance.m_pregnancyChance = __state.Chance;
            __instance.m_pregnancyDuration = __state.Duration;
        }
    }
    /// <summary>
    /// Stored in the parent's ZDO, so the twin flag holds across owners and saves.
    /// </summary>
    private static readonly int KeyTwin = "torrodex_twin".GetStableHashCode();

    // a young one grows up sooner; once it is due, the breeders near by are paid
    [HarmonyPatch(typeof(Growup), nameof(Growup.GrowUpdate))]
    private static class GrowFaster
    {
        private static void Prefix(Growup __instance, out float __state)
        {
            // Saved first so the finalizer can put the original grow time back on every path.
            __state = __instance.m_growTime;
            if (!Cfg.Enabled(SkillId.Breeding) || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            Vector3 p = __instance.transform.position;
            float s = Shared.Best(p, Tuning.BreedRange, SkillId.Breeding);
            __instance.m_growTime = Tuning.Shorter(__state, Tuning.GrowFasterAt100, s);
            // Pays on each update after the shortened time is passed, not just once.
            if (__instance.m_baseAI != null && __instance.m_baseAI.GetTimeSinceSpawned().TotalSeconds > __instance.m_growTime) Shared.RaiseNearby(p, Tuning.BreedRange, SkillId.Breeding, Tuning.BreedPointsGrown);
        }

        private static void Finalizer(Growup __instance, float __state) { __instance.m_growTime = __state; }
    }

    // an egg hatches sooner too; a single egg that is due pays the breeders near by
    [HarmonyPatch(typeof(EggGrow), nameof(EggGrow.GrowUpdate))]
    private static class HatchFaster
    {
        private static void Prefix(EggGrow __instance, out float __state)
        {
            __state = __instance.m_growTime;
            if (!Cfg.Enabled(SkillId.Breeding) || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            Vector3 p = __instance.transform.position;
            float s = Shared.Best(p, Tuning.BreedRange, SkillId.Breeding);
            __instance.m_growTime = Tuning.Shorter(__state, Tuning.GrowFasterAt100, s);
            float start = __instance.m_nview.GetZDO().GetFloat(ZDOVars.s_growStart, 0f);
            // Pays only for a single egg, not a stack, and only once its grow start is set.
            if (start > 0f && ZNet.instance.GetTimeSeconds() > start + __instance.m_growTime
                && __instance.CanGrow() && __instance.m_item != null && __instance.m_item.m_itemData.m_stack == 1) Shared.RaiseNearby(p, Tuning.BreedRange, SkillId.Breeding, Tuning.BreedPointsHatch);
        }

        private static void Finalizer(EggGrow __instance, float __state) { __instance.m_growTime = __state; }
    }

    // a slaughtered creature leaves a bit more of the meat and hide it was meant
    // to give — credited to the player who landed the last hit
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    private static class MoreMeat
    {
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            Character b = __instance.m_character;
            // Drops with no player behind the last hit stay unchanged and earn nothing.
            if (__result == null || b == null || !Cfg.Enabled(SkillId.Butchery) || b.m_lastHit == null) return;
            Player p = b.m_lastHit.GetAttacker() as Player; if (p == null) return;
            float s = Shared.Factor(p, SkillId.Butchery); bool took = false;
            for (int i = 0; i < __result.Count; i++)
            {
                var e = __result[i]; if (e.Key == null || !IsButcherable(e.Key.name)) continue;
                took = true;
                int extra = Tuning.MoreAmount(e.Value, Tuning.ButcherMoreAt100, s, UnityEngine.Random.value);
                // Only butcherable entries are changed; other drops keep their amount.
                if (extra != e.Value) __result[i] = new KeyValuePair<GameObject, int>(e.Key, extra);
            }
            // Points grow with the creature's level and count at least 1 level.
            if (took) Shared.Raise(p, SkillId.Butchery, Tuning.ButcherPointsKill * Mathf.Max(1, b.GetLevel()));
        }
    }

    internal static bool IsButcherable(string prefab) => prefab != null && Butcherable.Contains(prefab);

    /// <summary>
    /// Matched on exact prefab names, so a drop whose name differs gets no bonus.
    /// </summary>
    private static readonly HashSet<string> Butcherable = new()
    {
        "RawMeat", "DeerMeat", "NeckTail", "WolfMeat", "LoxMeat", "HareMeat", "ChickenMeat",
        "SerpentMeat", "BugMeat", "AsksvinMeat", "VoltureMeat", "BjornMeat", "MooseMeat",
        "SealBlubber", "BoneMawSerpentMeat",
        "LeatherScraps", "DeerHide", "TrollHide", "WolfPelt", "LoxPelt", "ScaleHide",
        "AskHide", "BjornHide", "MooseHide", "SealHide", "SerpentScale", "Feathers"
    };
}
