/*
 * The embedded-arrow lifetime tag. ArcherProjectilePatch tags every spawned projectile, true only
 * for a plain managed arrow that the spent-arrow cleanup may own, and clears the tag when it
 * cancels a shot. The tag sits in a weak table keyed by the projectile's ProjectileHit, so it dies
 * with the arrow, and a pooled arrow is tagged afresh on every spawn. StickPostfix runs after
 * ProjectileStick.Stick: once an arrow tagged safe has stuck into something, it is handed to
 * BattlePhysics.TrackEmbedded, which settles and parks it; other projectiles are left alone.
 */
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

namespace ArcherVolley
{
    internal static class EmbeddedArrowLifetime
    {
        /// <summary>
        /// Holds only hits tagged safe; the record's Root is the projectile that was tagged.
        /// </summary>
        private static readonly ConditionalWeakTable<ProjectileHit, ArrowRootState> SafeArrows =
            new ConditionalWeakTable<ProjectileHit, ArrowRootState>();

        /// <summary>
        /// Tags every ProjectileHit under the projectile, inactive ones included. A false tag
        /// removes an earlier true one. Remove comes before Add because ConditionalWeakTable.Add
        /// throws on an existing key.
        /// </summary>
        internal static void TagProjectile(GameObject projectile, bool safeForLifetime)
        {
            if (projectile == null) return;
            ProjectileHit[] hits = projectile.GetComponentsInChildren<ProjectileHit>(true);
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i] == null) continue;
                SafeArrows.Remove(hits[i]);
                if (safeForLifetime) SafeArrows.Add(hits[i], new ArrowRootState { Root = projectile });
            }
        }

        internal static void ClearProjectile(ProjectileHit hit)
        {
            if (hit != null) SafeArrows.Remove(hit);
        }

        /// <summary>
        /// Postfix for ProjectileStick.Stick. A stick with no target is ignored. The arrow's hit is
        /// the nearest ProjectileHit at or above the stick.
        /// </summary>
        internal static void StickPostfix(ProjectileStick __instance)
        {
            if (__instance == null || __instance.target == null) return;
            ProjectileHit hit = __instance.GetComponentInParent<ProjectileHit>();
            ArrowRootState tag;
            if (hit != null && SafeArrows.TryGetValue(hit, out tag)) BattlePhysics.TrackEmbedded(__instance);
        }
    }
}
