using HarmonyLib;
using Jotunn.Managers;
using Torrodex.Core;
using UnityEngine;

namespace Torrodex.Feats
{
    // Seamanship, navigation and exploration — all three read only where the code already
    // computes the thing the knowledge improves; nothing here re-simulates a ship or a map.
    internal static class Sea
    {
        // The player at the helm, if any.
        internal static Player Captain(Ship s)
        {
            var c = s != null ? s.m_shipControlls : null;
            // A helm with no valid user gives a null captain; Shared.Factor is given that null.
            if (!c || !c.HaveValidUser()) return null;
            return Player.GetPlayer(c.GetUser());
        }

        [HarmonyPatch(typeof(Ship), nameof(Ship.GetSailForce))]
        static class SailForce
        {
            static void Postfix(Ship __instance, ref Vector3 __result)
            {
                float f = Shared.Factor(Captain(__instance), SkillId.Seamanship);
                if (f > 0f) __result *= 1f + Tuning.SailForceAt100 * f;
            }
        }

        [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
        static class Oars
        {
            static void Prefix(Ship __instance, out float __state)
            {
                __state = __instance.m_backwardForce;
                // Only the ship's owner runs the boost, but the finalizer always restores the old
                // value.
                if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                float f = Shared.Factor(Captain(__instance), SkillId.Seamanship);
                // The base value is saved in __state, so the boost is never applied on top of
                // itself.
                if (f > 0f) __instance.m_backwardForce = __state * (1f + Tuning.PaddleForceAt100 * f);
            }
            // The ship's value is shared, so it is always put back afterwards.
            static void Finalizer(Ship __instance, float __state) => __instance.m_backwardForce = __state;
        }

        [HarmonyPatch(typeof(Ship), nameof(Ship.ApplyControlls))]
        static class Rudder
        {
            static void Prefix(Ship __instance, out float __state)
            {
                __state = __instance.m_rudderSpeed;
                // Unlike sails and hull, this uses the local player's skill, whoever is at the
                // helm.
                float f = TorrodexSkills.LocalFactor(SkillId.Seamanship);
                if (f > 0f) __instance.m_rudderSpeed = __state * (1f + Tuning.RudderAt100 * f);
            }
            static void Finalizer(Ship __instance, float __state) => __instance.m_rudderSpeed = __state;
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
        static class Hull
        {
            static void Prefix(WearNTear __instance, HitData hit)
            {
                // Only the owner applies damage, so only the owner reduces it; ships only. At a
                // full factor, damage drops to 65%.
                if (hit == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                var ship = __instance.GetComponent<Ship>();
                if (ship == null) return;
                float f = Shared.Factor(Captain(ship), SkillId.Seamanship);
                // Modify scales the damage types that HitData.m_damage holds.
                if (f > 0f) hit.m_damage.Modify(1f - Tuning.ShipDamageCutAt100 * f);
            }
        }

        // With a navigating captain, the wind's angle is read off the skill's curve.
        [HarmonyPatch(typeof(Ship), nameof(Ship.GetWindAngleFactor))]
        static class WindAngle
        {
            static bool Prefix(Ship __instance, ref float __result)
            {
                if (EnvMan.instance == null) return true;
                var p = Captain(__instance);
                // The local captain's own skill is read directly; any other captain goes through
                // Shared.Factor.
                float f = p == Player.m_localPlayer ? TorrodexSkills.LocalFactor(SkillId.Navigation) : Shared.Factor(p, SkillId.Navigation);
                if (f <= 0f) return true;
                // The dot product is 1 when the wind comes head on and −1 when it comes from
                // straight behind.
                float d = Vector3.Dot(EnvMan.instance.GetWindDir(), -__instance.transform.forward);
                __result = Tuning.WindAngleFactor(d, f);
                // Returning false skips the game's own curve completely.
                return false;
            }
        }

        // Sailing and rowing teach on a one-second tick while the player controls a ship.
        static float s_helmTimer;
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class Helm
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                var ship = __instance.GetControlledShip();
                // Leaving the ship resets the timer so time off the ship doesn't carry over.
                if (ship == null) { s_helmTimer = 0; return; }
                s_helmTimer += Time.deltaTime;
                if (s_helmTimer < 1f) return;
                float dt = s_helmTimer; s_helmTimer = 0;

                float speed = Mathf.Abs(ship.GetSpeed());
                if (ship.IsSailUp() && speed > 1f)
                {
                    // Gain grows with speed up to 6, then stays flat; speeds of 1 or less give
                    // nothing under sail.
                    TorrodexSkills.Raise(__instance, SkillId.Seamanship, Tuning.SeaPointsPerSecond * Mathf.Min(1f, speed / 6f) * dt);
                    // Navigation grows only close-hauled (wind from ahead, dot above 0.5) while the
                    // sail still catches it.
                    if (Vector3.Dot(EnvMan.instance.GetWindDir(), -ship.transform.forward) > 0.5f
                        && ship.GetWindAngleFactor() > 0.05f)
                        TorrodexSkills.Raise(__instance, SkillId.Navigation, Tuning.NavPointsCloseHauled * dt);
                }
                else if (speed > 0.5f) // working the oars is seamanship at lower stakes
                    TorrodexSkills.Raise(__instance, SkillId.Seamanship, Tuning.PaddlePointsPerSecond * dt);
            }
        }

        // The map has no discovery ledger: UpdateExplore reveals a circle and reports nothing,
        // so the patch counts newly explored pixels as they are set — Cartography on land,
        // Navigation on the boat, with a pixel of land worth more than a pixel of sea.
        static int s_newPixels;
        static bool s_exploring;
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateExplore))]
        static class Sight
        {
            static void Prefix(Minimap __instance, Player player, out float __state)
            {
                __state = __instance.m_exploreRadius;
                s_newPixels = 0;
                // Only the local player's pass is counted; the NewPixel postfix counts only while
                // this flag is set.
                s_exploring = player != null && player == Player.m_localPlayer; // counted through Minimap.Explore below
                if (!s_exploring) return;
                bool sea = Ship.GetLocalShip() != null;
                float f = TorrodexSkills.Factor(player, sea ? SkillId.Navigation : SkillId.Cartography);
                // The radius grows by up to 50% at a full factor, and the finalizer restores it
                // even if the call throws.
                if (f > 0f) __instance.m_exploreRadius = __state * (1f + (sea ? Tuning.SeaSightAt100 : Tuning.LandSightAt100) * f);
            }
            static void Finalizer(Minimap __instance, float __state) => __instance.m_exploreRadius = __state;
            static void Postfix(Minimap __instance, Player player, float __state)
            {
                bool counting = s_exploring;
                s_exploring = false;
                if (!counting || s_newPixels == 0) return;
                bool sea = Ship.GetLocalShip() != null;
                // Sea pixels are worth 0.01 points and land pixels 0.03; for example 100 new
                // pixels on land give 3 points.
                TorrodexSkills.Raise(player, sea ? SkillId.Navigation : SkillId.Cartography, s_newPixels * (sea ? Tuning.NavPointsPixel : Tuning.MapPointsPixel));
                s_newPixels = 0;
            }
        }
        // Counts every pixel that really goes from unexplored to explored during UpdateExplore.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), new[] { typeof(int), typeof(int) })]
        static class NewPixel
        {
            static void Postfix(bool __result)
            {
                // Explore returns true only when the pixel was unexplored before.
                if (__result && s_exploring) s_newPixels++;
            }
        }
    }
}
