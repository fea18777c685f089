/*
 * Checks AutoSpecialistDimensions.Apply, which writes a width and two spacings into its ref
 * arguments and returns whether anything changed. The width is the second argument capped by the
 * first. The fifth, sixth and seventh flags block the width, the spacings, or everything.
 */
using ArcherVolley;
using Xunit;

namespace ArcherVolley.Tests
{
    public class AutoSpecialistDimensionsTests
    {
        [Fact]
        public void WidthIsClampedToTheLivingCount()
        {
            int width = 4;
            float lateral = 1f, rank = 1f;
            // A request of 10 against a first argument of 7 gives 7.
            Assert.True(AutoSpecialistDimensions.Apply(7, 10, 1f, 1f, false, false, false,
                ref width, ref lateral, ref rank));
            Assert.Equal(7, width);
        }

        [Fact]
        public void NoRequestOrNoSoldiersLeavesWidthAlone()
        {
            int width = 4;
            float lateral = 1f, rank = 1f;
            // A second argument of 0, or a first of 0, returns false and leaves the width at 4.
            Assert.False(AutoSpecialistDimensions.Apply(7, 0, 1f, 1f, false, false, false,
                ref width, ref lateral, ref rank));
            Assert.False(AutoSpecialistDimensions.Apply(0, 3, 1f, 1f, false, false, false,
                ref width, ref lateral, ref rank));
            Assert.Equal(4, width);
        }

        [Fact]
        public void ManualWidthBlocksOnlyWidthAndManualShapeBlocksBoth()
        {
            int width = 4;
            float lateral = 1f, rank = 1f;
            // The width stays 4 under the fifth flag, yet the call reports true because both
            // spacings changed.
            Assert.True(AutoSpecialistDimensions.Apply(7, 6, 1.5f, 2f, true, false, false,
                ref width, ref lateral, ref rank));
            Assert.Equal(4, width);
            Assert.Equal(1.5f, lateral);
            Assert.Equal(2f, rank);

            // The seventh flag blocks all three writes, so the 3 m spacings are ignored and false
            // comes back.
            Assert.False(AutoSpecialistDimensions.Apply(7, 6, 3f, 3f, false, false, true,
                ref width, ref lateral, ref rank));
            Assert.Equal(4, width);
            Assert.Equal(1.5f, lateral);
        }

        [Fact]
        public void ManualSpacingKeepsBothSpacings()
        {
            int width = 4;
            float lateral = 1f, rank = 1f;
            // The sixth flag keeps both spacings at 1 while the width still moves to 6.
            Assert.True(AutoSpecialistDimensions.Apply(7, 6, 3f, 3f, false, true, false,
                ref width, ref lateral, ref rank));
            Assert.Equal(6, width);
            Assert.Equal(1f, lateral);
            Assert.Equal(1f, rank);
        }

        [Fact]
        public void TinyDriftAndInvalidSpacingsAreNoChange()
        {
            int width = 4;
            float lateral = 1f, rank = 1f;
            // A lateral drift of 0.0005 counts as no change, a NaN rank is ignored, and the width
            // of 4 already matches.
            Assert.False(AutoSpecialistDimensions.Apply(7, 4, 1.0005f, float.NaN, false, false, false,
                ref width, ref lateral, ref rank));
            // Negative and zero spacings are rejected, leaving both at 1.
            Assert.False(AutoSpecialistDimensions.Apply(7, 4, -2f, 0f, false, false, false,
                ref width, ref lateral, ref rank));
            Assert.Equal(1f, lateral);
            Assert.Equal(1f, rank);
        }
    }
}
