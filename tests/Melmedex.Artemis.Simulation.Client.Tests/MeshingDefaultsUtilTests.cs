/*
 * Checks the meshing defaults that MeshingDefaultsUtil derives from a structural or thermal
 * intent, a model diagonal and a solution fidelity. The theory fixes the diagonal at 160 and
 * checks the other three sizes as fixed multiples of the expected face size. The facts pin single
 * angles, growth rates and gap cell counts, and check that PhysicsAssumptions is rejected.
 */
using System;
using Melmedex.Artemis.Simulation.Client.Util;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Xunit;

namespace Melmedex.Artemis.Simulation.Client.Tests
{
    public class MeshingDefaultsUtilTests
    {
        // diagonal 160: structural sizes divide it; thermal sizes blend a sixteenth of it (10)
        // by the relevance of the fidelity, or count cells across it for VeryFine.
        [Theory]
        [InlineData(true, SolutionFidelity.Basic, 20.0)]
        [InlineData(true, SolutionFidelity.VeryFine, 4.0)]
        [InlineData(false, SolutionFidelity.Basic, 20.0)]      // relevance -1: factor 2
        [InlineData(false, SolutionFidelity.Standard, 6.18125)] // relevance 0.5: factor 0.618125
        [InlineData(false, SolutionFidelity.Fine, 3.090625)]    // centre 1 halves it
        [InlineData(false, SolutionFidelity.VeryFine, 1.6)]     // centre 2: 100 cells
        public void SizesFollowTheDiagonalAndFidelity(bool structural, SolutionFidelity fidelity, double faceSize)
        {
            // The trailing 9 compares to nine decimal places, so fractional thermal sizes such as
            // 3.090625 need not match bit for bit.
            Assert.Equal(faceSize, MeshingDefaultsUtil.CalculateMaxFaceSize(structural, 160, fidelity), 9);
            // Structural max size is twice the face size (Basic: 40), while thermal max size
            // equals it (Basic: 20).
            Assert.Equal((structural ? 2 : 1) * faceSize, MeshingDefaultsUtil.CalculateMaxSize(structural, 160, fidelity), 9);
            // Min size is a fiftieth of the face size, for example 0.4 for structural Basic at 20,
            // and the proximity min size below matches it.
            Assert.Equal(0.02 * faceSize, MeshingDefaultsUtil.CalculateMinSize(structural, 160, fidelity), 9);
            Assert.Equal(0.02 * faceSize, MeshingDefaultsUtil.CalculateProximityMinSize(structural, 160, fidelity), 9);
        }

        [Fact]
        public void AnglesGrowthRatesAndGapCellsDependOnTheIntent()
        {
            // Structural Basic allows a wide 70 degree normal angle, while thermal VeryFine
            // tightens it to 12.
            Assert.Equal(70, MeshingDefaultsUtil.CalculateCurvatureNormalAngle(true, SolutionFidelity.Basic));
            Assert.Equal(12, MeshingDefaultsUtil.CalculateCurvatureNormalAngle(false, SolutionFidelity.VeryFine));
            Assert.Equal(1.85, MeshingDefaultsUtil.CalculateGrowthRate(true));
            Assert.Equal(1.20, MeshingDefaultsUtil.CalculateGrowthRate(false));
            // Structural meshes keep one cell across a gap even at VeryFine, while thermal ones go
            // from 3 at Standard to 5 at Fine.
            Assert.Equal(1, MeshingDefaultsUtil.CalculateNumberOfCellsAcrossGap(true, SolutionFidelity.VeryFine));
            Assert.Equal(3, MeshingDefaultsUtil.CalculateNumberOfCellsAcrossGap(false, SolutionFidelity.Standard));
            Assert.Equal(5, MeshingDefaultsUtil.CalculateNumberOfCellsAcrossGap(false, SolutionFidelity.Fine));
        }

        [Fact]
        public void PhysicsAssumptionsIsNoFidelityToMeshFor()
        {
            const SolutionFidelity fidelity = SolutionFidelity.PhysicsAssumptions;
            // Every call that takes this fidelity is expected to throw ArgumentException, with the
            // angle checked for both intents.
            Assert.Throws<ArgumentException>(() => MeshingDefaultsUtil.CalculateMaxFaceSize(true, 160, fidelity));
            Assert.Throws<ArgumentException>(() => MeshingDefaultsUtil.CalculateMaxSize(false, 160, fidelity));
            Assert.Throws<ArgumentException>(() => MeshingDefaultsUtil.CalculateCurvatureNormalAngle(true, fidelity));
            Assert.Throws<ArgumentException>(() => MeshingDefaultsUtil.CalculateCurvatureNormalAngle(false, fidelity));
            Assert.Throws<ArgumentException>(() => MeshingDefaultsUtil.CalculateNumberOfCellsAcrossGap(false, fidelity));
        }
    }
}
