using HarmonyLib;
using UnityEngine;

namespace Torrodex.Feats
{
    /// <summary>What a player knows in each skill, and how that reaches other
    /// clients. Each player mirrors its own levels onto its player object, one
    /// float per skill, and other clients read them from there. Points that a
    /// player earns through an event seen on another client are sent to that
    /// player's client by a routed RPC.</summary>
    public static class Shared
    {
        /// <summary>
        /// Registered on ZNet Awake and sent by Raise; sender and receiver must use this same name
        /// for the routed call to land.
        /// </summary>
        public const string RaiseRpc = "Torrodex_Raise";
        /// <summary>
        /// Filled lazily on first use, indexed by the skill id cast to int, so SkillTable.All must
        /// list each skill at the position of its own id.
        /// </summary>
        static int[] s_keys;
        /// <summary>
        /// Last value written per skill, so Publish can skip unchanged ones; starts at zero, which
        /// is why spawning forces a full write.
        /// </summary>
        static readonly float[] s_sent = new float[SkillTable.All.Length];
        static float s_nextPublish;

        /// <summary>
        /// ZDO key for a skill: the stable hash of "torrodex_" plus its key, so every client computes
        /// the same number without exchanging it.
        /// </summary>
        static int Key(SkillId id)
        {
            if (s_keys == null)
            {
                s_keys = new int[SkillTable.All.Length];
                foreach (SkillDef d in SkillTable.All)
                    s_keys[(int)d.Id] = ("torrodex_" + d.Key).GetStableHashCode();
            }
            return s_keys[(int)id];
        }

        /// <summary>How much this player knows in that line, 0..1. For the local
        /// player the local profile is read directly; for anyone else it is the
        /// number they published onto their own player object.</summary>
        public static float Factor(Player p, SkillId id)
        {
            if (p == null || !Cfg.Enabled(id)) return 0f;
            if (p == Player.m_localPlayer) return TorrodexSkills.Factor(p, id);
            // A player whose network view is missing or invalid counts as knowing nothing rather
            // than failing.
            ZDO z = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            if (z == null) return 0f;
            // Clamped because the published float is read from another client's object and could
            // hold any number.
            return Mathf.Clamp01(z.GetFloat(Key(id), 0f));
        }

        /// <summary>The highest Factor among the nearby players, and who has it.
        /// Several players share the bonus rather than summing, so a crowd does
        /// not get a crowd's benefit.</summary>
        public static float Best(Vector3 at, float range, SkillId id, out Player who)
        {
            who = null;
            float best = 0f;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || Vector3.Distance(p.transform.position, at) > range) continue;
                float f = Factor(p, id);
                // The first player in range is taken even at zero, so who is set whenever anyone
                // is in range; a later one replaces it only when strictly better, so ties keep the
                // earlier player.
                if (who == null || f > best) { best = f; who = p; }
            }
            return best;
        }

        public static float Best(Vector3 at, float range, SkillId id)
            => Best(at, range, id, out _);

        /// <summary>The player whose client owns the object of that peer, or null.</summary>
        public static Player PlayerOf(long peer)
        {
            // Matches by owner of the player object, so it finds only players whose object this
            // client can see; a peer with no loaded player gives null.
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.m_nview != null && p.m_nview.IsValid() && p.m_nview.GetZDO().GetOwner() == peer)
                    return p;
            return null;
        }

        /// <summary>Points in a skill for a player somewhere on the server. The
        /// points go to that player's own client to land in its own store,
        /// however far away they are. Local players go straight in.</summary>
        public static void Raise(Player p, SkillId id, float points)
        {
            if (p == null || points <= 0f || !Cfg.Enabled(id)) return;
            if (p == Player.m_localPlayer) { TorrodexSkills.Raise(p, id, points); return; }
            // Zero means no owner is known; in that case the points are dropped, not queued.
            long peer = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO().GetOwner() : 0;
            if (peer != 0)
                ZRoutedRpc.instance?.InvokeRoutedRPC(peer, RaiseRpc, (int)id, points);
        }

        /// <summary>Gives the same Raise to everyone close enough to have seen
        /// it.</summary>
        public static void RaiseNearby(Vector3 at, float range, SkillId id, float points)
        {
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && !p.IsDead() && Vector3.Distance(p.transform.position, at) <= range)
                    Raise(p, id, points);
        }

        static void RPC_Raise(long sender, int id, float points)
        {
            // The id and amount arrive from the network, so both are checked: an id outside the
            // table would index past SkillTable.All, and single awards above 50 points are
            // refused.
            if (id < 0 || id >= SkillTable.All.Length || points <= 0f || points > 50f) return;
            // Always credited to this client's own player, whoever the sender named.
            TorrodexSkills.Raise(Player.m_localPlayer, (SkillId)id, points);
        }

        // ------------------------------------------------------------ publish

        /// <summary>Writes the local levels onto the local player object every
        /// five seconds, or at once when forced. Only what has changed since the
        /// last write is written again, unless forced.</summary>
        internal static void Publish(Player p, bool force)
        {
            if (p == null || p != Player.m_localPlayer || p.m_nview == null || !p.m_nview.IsValid()) return;
            // The timer is shared by all calls, and a forced write also restarts the five seconds.
            if (!force && Time.time < s_nextPublish) return;
            s_nextPublish = Time.time + 5f;
            ZDO z = p.m_nview.GetZDO();
            foreach (SkillDef d in SkillTable.All)
            {
                float f = TorrodexSkills.Factor(p, d.Id);
                // Approximately keeps tiny float drift from causing a rewrite every five seconds.
                if (force || !Mathf.Approximately(f, s_sent[(int)d.Id]))
                {
                    s_sent[(int)d.Id] = f;
                    z.Set(Key(d.Id), f);
                }
            }
        }

        // ------------------------------------------------------------ patches

        [HarmonyPatch(typeof(ZNet), "Awake")]
        static class RegisterRpc
        {
            /// <summary>
            /// Registered after ZNet wakes, when ZRoutedRpc.instance exists; if it is still null,
            /// no handler is added.
            /// </summary>
            static void Postfix()
                => ZRoutedRpc.instance?.Register<int, float>(RaiseRpc, RPC_Raise);
        }

        [HarmonyPatch(typeof(Player), "Update")]
        static class PublishSkills
        {
            /// <summary>
            /// Runs for every Player each frame, but Publish returns early for anyone but the local
            /// player and until the five seconds pass.
            /// </summary>
            static void Postfix(Player __instance) => Publish(__instance, false);
        }

        /// <summary>
        /// A freshly spawned object carries none of the levels yet, so everything is written at
        /// once instead of waiting for changes.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class PublishOnSpawn
        {
            static void Postfix(Player __instance) => Publish(__instance, true);
        }
    }
}
