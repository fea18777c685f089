/*
 * Tests the embedded-arrow hook on bare arrow objects. An arrow is tagged or cleared, then
 * StickPostfix is called directly, and a DormantContactRelay component on the arrow shows that it
 * was handed to battle physics.
 */
using ArcherVolley;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace ArcherVolley.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel with each other.
    /// </summary>
    [Collection("StandIn")]
    public class EmbeddedArrowLifetimeTests
    {
        /// <summary>
        /// Builds an arrow with only a Rigidbody, ProjectileHit and ProjectileStick, tagged safe or
        /// unsafe.
        /// </summary>
        private static ProjectileStick Arrow(bool safe)
        {
            var arrow = new GameObject("Arrow");
            arrow.AddComponent<Rigidbody>();
            arrow.AddComponent<ProjectileHit>();
            arrow.AddComponent<ProjectileStick>();
            EmbeddedArrowLifetime.TagProjectile(arrow, safe);
            return arrow.GetComponent<ProjectileStick>();
        }

        /// <summary>
        /// The arrow counts as tracked once a DormantContactRelay has been added to it.
        /// </summary>
        private static bool Tracked(ProjectileStick stick)
        {
            return stick.GetComponent<DormantContactRelay>() != null;
        }

        private static void StickInto(ProjectileStick stick)
        {
            // Gives the stick a target first, because a stick without one is ignored.
            stick.target = new GameObject("Struck").transform;
            EmbeddedArrowLifetime.StickPostfix(stick);
        }

        [Fact]
        public void ASafeArrowThatSticksIsHandedToBattlePhysics()
        {
            ProjectileStick stick = Arrow(true);
            StickInto(stick);
            Assert.True(Tracked(stick));
        }

        [Fact]
        public void ARetaggedUnsafeArrowIsLeftAlone()
        {
            ProjectileStick stick = Arrow(true);
            // Tagging again as unsafe overrides the earlier safe tag.
            EmbeddedArrowLifetime.TagProjectile(stick.gameObject, false);
            StickInto(stick);
            Assert.False(Tracked(stick));
        }

        [Fact]
        public void AClearedArrowIsLeftAlone()
        {
            ProjectileStick stick = Arrow(true);
            EmbeddedArrowLifetime.ClearProjectile(stick.GetComponent<ProjectileHit>());
            StickInto(stick);
            Assert.False(Tracked(stick));
        }

        [Fact]
        public void AStickWithoutATargetIsIgnored()
        {
            ProjectileStick stick = Arrow(true);
            // With no target set the postfix adds nothing, even to a safe arrow.
            EmbeddedArrowLifetime.StickPostfix(stick);
            Assert.False(Tracked(stick));
        }
    }
}
