using SyveVan;
using SyraVo;

namespace Hi.Machining
{
    /// <summary>
    /// Provides the removal and addition of swept volumes on a <see cref="CubeTree"/>.
    /// </summary>
    public static class SweptableUtil
    {
        /// <summary>
        /// Subtracts the swept volume of <paramref name="sweptable"/> from <paramref name="cubeTree"/>.
        /// </summary>
        /// <param name="cubeTree">The <see cref="CubeTree"/> to subtract from.</param>
        /// <param name="sweptable">The <see cref="IGetSweptable"/> that generates the swept shape.</param>
        /// <param name="beginMat">The initial placement of the sweep.</param>
        /// <param name="endMat">The final placement of the sweep.</param>
        /// <param name="preferredCubeWidth">The width of cube; <c>0</c> uses the resolution of <paramref name="cubeTree"/>.</param>
        /// <param name="fractionTolerance">The tolerance for generating the sweptable;
        /// <c>0</c> uses <c>1E-4</c> of <paramref name="preferredCubeWidth"/>.</param>
        /// <param name="enableBuildingContactContours">Whether the contact contours are built.
        /// Default <see langword="false"/>.</param>
        /// <param name="isAggressiveCut">Passed to the subtraction.
        /// Default <see langword="false"/>.</param>
        /// <returns>The <see cref="UnmanagedSubstraction"/> built by the native core.</returns>
        /// <seealso cref="IGetSweptable"/>
        public static UnmanagedSubstraction RemoveBySweepingVolume(this CubeTree cubeTree, IGetSweptable sweptable, mat4d_t beginMat, mat4d_t endMat, double preferredCubeWidth = default, double fractionTolerance = default, bool enableBuildingContactContours = false, bool isAggressiveCut = false)
        {
            // Zero stands for "unset" and falls back to the tree's resolution. Example: resolution
            // 0.5 gives a tolerance of 5E-5.
            if (preferredCubeWidth == 0.0)
            {
                preferredCubeWidth = cubeTree.Resolution;
            }
            if (fractionTolerance == 0.0)
            {
                fractionTolerance = preferredCubeWidth * 1E-4;
            }
            // The swept core is disposed once Substract returns, so the subtraction must not
            // retain it.
            using var sweptableCore = sweptable.GetSweptable(fractionTolerance).Sweep(beginMat, endMat);
            return cubeTree.Substract(sweptableCore, preferredCubeWidth, enableBuildingContactContours, isAggressiveCut);
        }

        /// <inheritdoc cref="RemoveBySweepingVolume(CubeTree, IGetSweptable, mat4d_t, mat4d_t, double, double, bool, bool)"/>
        /// <summary>
        /// Adds the swept volume of <paramref name="sweptable"/> to <paramref name="cubeTree"/>.
        /// </summary>
        /// <param name="isAggressiveAdd">Passed to the addition.
        /// Default <see langword="false"/>.</param>
        /// <returns>The <see cref="UnmanagedAddition"/> built by the native core.</returns>
        /// <seealso cref="RemoveBySweepingVolume(CubeTree, IGetSweptable, mat4d_t, mat4d_t, double, double, bool, bool)"/>
        /// <seealso cref="IGetSweptable"/>
        public static UnmanagedAddition AddBySweepingVolume(this CubeTree cubeTree, IGetSweptable sweptable, mat4d_t beginMat, mat4d_t endMat, double preferredCubeWidth = default, double fractionTolerance = default, bool enableBuildingContactContours = false, bool isAggressiveAdd = false)
        {
            // Same defaults as RemoveBySweepingVolume. Example: width 2 gives a tolerance of 2E-4.
            if (preferredCubeWidth == 0.0)
            {
                preferredCubeWidth = cubeTree.Resolution;
            }
            if (fractionTolerance == default)
            {
                fractionTolerance = preferredCubeWidth * 1E-4;
            }
            // Disposed once Add returns.
            using var sweptableCore = sweptable.GetSweptable(fractionTolerance).Sweep(beginMat, endMat);
            return cubeTree.Add(sweptableCore, preferredCubeWidth, enableBuildingContactContours, isAggressiveAdd);
        }
    }
}
