using System;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;

namespace Melmedex.Artemis.Simulation.Client.Util
{
    /// <summary>
    /// This class is used to calculate default surface and volumetric sizings that will result in a reasonable mesh throughout most scenarios.
    /// </summary>
    public static class MeshingDefaultsUtil
    {
        /// <summary>
        /// This method calculates a reasonable max face size for a model based on its diagonal, physics type, and physics fidelity.
        /// </summary>
        /// <param name="structuralIntent">Solver will solve a structural-only model (true) or will include thermal effects (false).</param>
        /// <param name="modelAssemblyDiagonal">The largest extent of the part as defined by the diagonal of its bounding box dimensions.</param>
        /// <param name="fidelity">The physics fidelity defined in AIM (from Basic to Very Fine).</param>
        /// <returns>A recommended seed size by default to use as the maxFaceSize.</returns>
        public static double CalculateMaxFaceSize(bool structuralIntent, double modelAssemblyDiagonal, SolutionFidelity fidelity)
        {
            if (structuralIntent)
            {
                double structuralDivisor;
                switch (fidelity)
                {
                    case SolutionFidelity.Basic:
                        structuralDivisor = 8;
                        break;
                    case SolutionFidelity.Coarse:
                        structuralDivisor = 16;
                        break;
                    case SolutionFidelity.Standard:
                        structuralDivisor = 20;
                        break;
                    case SolutionFidelity.Fine:
                        structuralDivisor = 28;
                        break;
                    case SolutionFidelity.VeryFine:
                        structuralDivisor = 40;
                        break;
                    default:
                        throw new ArgumentException("Unknown Physics Fidelity");
                }
                return modelAssemblyDiagonal / structuralDivisor;
            }

            var resolution = GetMeshResolutionForPhysicsFidelity(fidelity);

            uint defRelevanceCenter = GetDefaultRelevanceCenterForMeshResolution(resolution);
            double defRelevance = GetDefaultRelevanceForResolution(resolution);

            // 0.0625 is 1/16, so the blend below scales a sixteenth of the diagonal.
            double maxFaceSizeDivisor = modelAssemblyDiagonal * 0.0625;
            double scale;
            if (defRelevance < 0)
            {
                // Negative relevance uses a steeper slope: relevance -1 gives scale 0.3 - 1.3 =
                // -1.0, and +1 gives 1.0, so scale spans -1 to 1.
                scale = 0.3 + defRelevance * 1.3;
            }
            else
            {
                scale = 0.3 + defRelevance * 0.7;
            }

            // For scale -1 the factor is 1 + 0.75 + 0.25 = 2.0; for scale 1 it is 1 - 0.75 + 0.25
            // = 0.5. E.g. Standard (relevance 0.5, scale 0.65) gives about 0.618, so diagonal 160
            // yields 160 * 0.0625 * 0.618 ≈ 6.18.
            var maxFaceSize = 1 - 0.75 * scale + 0.25 * (scale * scale);
            maxFaceSize *= maxFaceSizeDivisor;

            // Center 1 (Fine) halves the blended size; center 2 (VeryFine) replaces it by a cell
            // count across the diagonal.
            if (defRelevanceCenter == 1u)
            {
                maxFaceSize *= 0.5;
            }
            else if (defRelevanceCenter == 2u)
            {
                // VeryFine has scale 1.0, so numCells = 10 * (4.5 + 5.5) = 100 and the size is
                // diagonal / 100.
                var numCells = (float)(10 * (4.5 * scale + 5.5));
                maxFaceSize = modelAssemblyDiagonal / numCells;
            }
            else if (defRelevanceCenter == 3u)
            {
                // Center 3 is never produced by the mapping above; it uses the same formula as
                // center 2.
                var numCells = (float)(10 * (4.5 * scale + 5.5));
                maxFaceSize = modelAssemblyDiagonal / numCells;
            }

            return maxFaceSize;

        }

        #region noninspectable convenience methods

        /// <summary>
        /// Resolution should range from 0 to 7 (Very Coarse - Very Fine).
        /// </summary>
        private static int GetMeshResolutionForPhysicsFidelity(SolutionFidelity fidelity)
        {
            // Resolutions 1, 4 and 6 are never produced from a fidelity, although the helpers
            // below still map them.
            switch (fidelity)
            {
                case SolutionFidelity.Basic:
                    return 0;
                case SolutionFidelity.Coarse:
                    return 2;
                case SolutionFidelity.Standard:
                    return 3;
                case SolutionFidelity.Fine:
                    return 5;
                case SolutionFidelity.VeryFine:
                    return 7;
                default:
                    throw new ArgumentException("Unknown Physics Fidelity");
            }
        }

        private static uint GetDefaultRelevanceCenterForMeshResolution(int resolution)
        {
            switch (resolution)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                    return 0u;
                case 5:
                case 6:
                    return 1u;
                case 7:
                    return 2u;
                default:
                    return 0u;
            }
        }

        private static double GetDefaultRelevanceForResolution(int resolution)
        {
            switch (resolution)
            {
                case 0:
                    return -1.0;
                case 1:
                    return -0.5;
                case 2:
                    return 0.0;
                case 3:
                    return 0.5;
                case 4:
                    return 1.0;
                case 5:
                    return 0.5;
                case 6:
                    return 1.0;
                case 7:
                    return 1.0;
                default:
                    return 0.0;
            }
        }
        #endregion

        /// <summary>
        /// This method calculates the maximum size to use on a volumetric inflation based off the physics type, fidelity, and assembly.
        /// </summary>
        /// <param name="structuralIntent">Whether to solve a structural only (true) or include thermal effects (false).</param>
        /// <param name="modelAssemblyDiagonal">The maximum extent of the model as defined by its bounding box diagonal dimension</param>
        /// <param name="fidelity">The physics fidelity dictated from AIM (Basic to Very Fine)</param>
        /// <returns>A recommended default to use as the inflationMaxSize..</returns>
        public static double CalculateMaxSize(bool structuralIntent, double modelAssemblyDiagonal, SolutionFidelity fidelity)
        {
            var maxFaceSize = CalculateMaxFaceSize(structuralIntent, modelAssemblyDiagonal, fidelity);
            // Structural sizes double the face size; thermal sizes keep it, e.g. a Basic
            // structural model with diagonal 80 gives 10 * 2 = 20.
            return (structuralIntent ? 2.0 : 1.0) * maxFaceSize;
        }

        /// <summary>
        /// Volumetric minimum size used with inflation.
        /// </summary>
        /// <param name="structuralIntent">Whether to solve a structural only (true) or include thermal effects (false).</param>
        /// <param name="modelAssemblyDiagonal">The maximum extent of the model as defined by its bounding box diagonal dimension</param>
        /// <param name="fidelity">The physics fidelity dictated from AIM (Basic to Very Fine)</param>
        /// <returns>A recommended default to use as the inflationMinSize,</returns>
        public static double CalculateMinSize(bool structuralIntent, double modelAssemblyDiagonal, SolutionFidelity fidelity)
        {
            var maxFaceSize = CalculateMaxFaceSize(structuralIntent, modelAssemblyDiagonal, fidelity);
            // 2% of the face size, e.g. face size 5 gives 0.1.
            return 0.02 * maxFaceSize;
        }
            

        /// <summary>
        /// This method calculates an appropriate minimum size to use as the proximity minimum size.
        /// </summary>
        /// <param name="structuralIntent">Whether to solve a structural only (true) or include thermal effects (false).</param>
        /// <param name="modelAssemblyDiagonal">The maximum extent of the model as defined by its bounding box diagonal dimension</param>
        /// <param name="fidelity">The physics fidelity dictated from AIM (Basic to Very Fine)</param>
        /// <returns>A value representing the recommended proximityMinSize.</returns>
        public static double CalculateProximityMinSize(bool structuralIntent, double modelAssemblyDiagonal, SolutionFidelity fidelity)
        {   
            return CalculateMinSize(structuralIntent, modelAssemblyDiagonal, fidelity);
        }

        /// <summary>
        /// This method is used to calculate a reasonable curvature normal angle.
        /// </summary>
        /// <param name="structuralIntent">Whether to solve a structural only (true) or include thermal effects (false).</param>
        /// <param name="fidelity">The physics fidelity dictated from AIM (Basic to Very Fine)</param>
        /// <returns>The recommended default to use as the CurvatureNormalAngle</returns>
        public static double CalculateCurvatureNormalAngle(bool structuralIntent, SolutionFidelity fidelity)
        {
            double angle;
            if (structuralIntent)
            {
                switch (fidelity)
                {
                    case SolutionFidelity.Basic:
                        angle = 70;
                        break;
                    case SolutionFidelity.Coarse:
                        angle = 51;
                        break;
                    case SolutionFidelity.Standard:
                        angle = 45;
                        break;
                    case SolutionFidelity.Fine:
                        angle = 36;
                        break;
                    case SolutionFidelity.VeryFine:
                        angle = 30;
                        break;
                    default:
                        throw new ArgumentException("Invalid Physics Fidelity; use a value between 1-5");
                }
            }
            else
            {
                switch (fidelity)
                {
                    case SolutionFidelity.Basic:
                        angle = 36;
                        break;
                    case SolutionFidelity.Coarse:
                        angle = 24;
                        break;
                    case SolutionFidelity.Standard:
                        angle = 21;
                        break;
                    case SolutionFidelity.Fine:
                        angle = 15;
                        break;
                    case SolutionFidelity.VeryFine:
                        angle = 12;
                        break;
                    default:
                        throw new ArgumentException("Invalid Physics Fidelity; use a value between 1-5");
                }
            }

            return angle;
        }

        /// <summary>
        /// This method determines the default growth rate used in volumetric inflation.
        /// </summary>
        /// <param name="structuralIntent">Whether to solve a structural only (true) or include thermal effects (false).</param>
        /// <returns></returns>
        public static double CalculateGrowthRate(bool structuralIntent)
        {
            // Structural meshes grow faster between layers than thermal ones.
            return structuralIntent ? 1.85 : 1.20;
        }

        /// <summary>
        /// This method calculates the number of cells across a gap as determined by the defaults.
        /// </summary>
        /// <param name="structuralIntent">Whether to solve a structural only (true) or include thermal effects (false).</param>
        /// <param name="fidelity">The physics fidelity dictated from AIM (Basic to Very Fine)</param>
        public static int CalculateNumberOfCellsAcrossGap(bool structuralIntent, SolutionFidelity fidelity)
        {
            if (structuralIntent)
            {
                return 1;
            }
            else
            {
                int resolution = GetMeshResolutionForPhysicsFidelity(fidelity);
                // Only Fine and VeryFine give 5 cells across a gap; Basic, Coarse and Standard
                // give 3.
                if (resolution >= 5)//Very High is 7, Fine is 5
                {
                    return 5;
                }
                else
                {
                    //Medium = 3
                    //Coarse = 2
                    //Very Coarse = 0
                    return 3;
                }
            }
        }
    }
}
