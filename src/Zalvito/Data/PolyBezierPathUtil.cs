/*
 * Builds a smooth curve through a list of points as a chain of cubic Bézier segments, one per pair
 * of neighbouring knots. ComputePathThroughKnots starts the path at the first knot and, for three
 * or more knots, asks ComputeControlPoints for two control points per segment. Those come from a
 * tridiagonal linear system assembled by the Construct methods and solved by forward elimination
 * and back substitution, so segments join with matching slope and curvature at interior knots.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Zalvito.Data
{
    //静态方法：手势路径工具类
    public static class PolyBezierPathUtil
    {
        public static SKPath ComputePathThroughKnots(List<KeyPoint> knots)
        {
            var path = new SKPath();
            // Null or fewer than two knots gives an empty path, without even a MoveTo.
            if (knots == null || knots.Count < 2)
            {
                return path;
            }
            var firstKnot = knots[0];
            path.MoveTo(firstKnot.GetX(), firstKnot.GetY());
            var n = knots.Count - 1;
            // n counts segments, and a single segment is drawn as a straight line.
            // ComputeControlPoints is therefore only called with n of at least 2, which its arrays
            // of length n − 1 need.
            if (n == 1)
            {
                var lastKnot = knots[1];
                path.LineTo(lastKnot.GetX(), lastKnot.GetY());
            }
            else
            {
                // For knots (0,0), (1,1) and (2,0), the first control points come out as (1/3,0.5)
                // and (4/3,1) and the second ones as (2/3,1) and (5/3,0.5). The result is an arch
                // symmetric about x = 1.
                var controlPoints = ComputeControlPoints(n, knots);
                for (var i = 0; i < n; i++)
                {
                    var targetKnot = knots[i + 1];
                    // controlPoints holds all first control points at indexes 0 to n−1 and all
                    // second ones at n to 2n−1, so segment i pairs entry i with entry n + i.
                    AppendCurveToPath(path, controlPoints[i], controlPoints[n + i], targetKnot);
                }
            }
            return path;
        }

        /// <summary>
        /// Solves A·P = T for the first control points P. A has main diagonal 2, 4, …, 4, 7, lower
        /// diagonal 1, …, 1, 2 and an upper diagonal of all 1. KeyPoint arithmetic solves x and y
        /// together.
        /// </summary>
        private static KeyPoint[] ComputeControlPoints(int n, List<KeyPoint> knots)
        {
            var controlPoints = new KeyPoint[2 * n];
            var targetVector = ConstructTargetVector(n, knots);
            var lowerDiagonalVector = ConstructLowerDiagonalVector(n - 1);
            var mainDiagonalVector = ConstructMainDiagonalVector(n);
            var upperDiagonalVector = ConstructUpperDiagonalVector(n - 1);
            var xVector = new KeyPoint[n];
            var alpha = new float[n - 1];
            // alpha holds the eliminated upper diagonal and xVector the eliminated right side. For
            // n = 2, alpha[0] = 1/2 and xVector[0] = (K0 + 2K1)/2.
            alpha[0] = upperDiagonalVector[0] / mainDiagonalVector[0];
            xVector[0] = targetVector[0].ScaleBy(1f / mainDiagonalVector[0]);
            /* Solve forward but don't modify mainDiagonalVector because we will
             * need it later. Compute the c' values in the tridiagonal vector */
            for (var i = 1; i < n - 1; i++)
            {
                alpha[i] = upperDiagonalVector[i] / (mainDiagonalVector[i]
                        - lowerDiagonalVector[i - 1] * alpha[i - 1]);
            }
            /* compute the d' values in the right solution vector */
            for (var i = 1; i < n; i++)
            {
                // For knots (0,0), (1,1) and (2,0): beta = 1/(7 − 2·0.5) = 1/6, and xVector[1] =
                // ((10,8) − 2·(1,1))/6 = (4/3, 1).
                var beta = 1f / (mainDiagonalVector[i] - lowerDiagonalVector[i - 1]
                        * alpha[i - 1]);
                xVector[i] = targetVector[i]
                        .Minus(xVector[i - 1].ScaleBy(lowerDiagonalVector[i - 1]))
                        .ScaleBy(beta);
            }
            /* backsolve to get the individual control points 2,3 for each segment */
            controlPoints[n - 1] = xVector[n - 1];
            for (var i = n - 2; i >= 0; i--)
            {
                controlPoints[i] = xVector[i].Minus(alpha[i], controlPoints[i + 1]);
            }
            /* Given the first control points for each segment, determine the second
             * control point for each segment algebraically
             */
            for (var i = 0; i < n - 1; i++)
            {
                // The second control point of segment i mirrors the first control point of segment
                // i + 1 about their shared knot, 2·K(i+1) − P(i+1), which keeps the slope
                // continuous there.
                controlPoints[n + i] = knots[i + 1].ScaleBy(2)
                        .Minus(controlPoints[i + 1]);
            }
            // The last second control point is the midpoint of the final knot and the last first
            // control point. In the example, ((2,0) + (4/3,1))/2 = (5/3, 0.5).
            controlPoints[2 * n - 1] = knots[n].Plus(controlPoints[n - 1]).ScaleBy(0.5f);
            return controlPoints;
        }

        private static KeyPoint[] ConstructTargetVector(int n, List<KeyPoint> knots)
        {
            var targetVector = new KeyPoint[n];
            // The rows are K0 + 2K1 first, 4Ki + 2K(i+1) in the middle (written as (2Ki +
            // K(i+1))·2) and 8K(n−1) + Kn last. For (0,0), (1,1) and (2,0) this gives (2,2) and
            // (10,8).
            targetVector[0] = knots[0].Plus(2, knots[1]);
            for (var i = 1; i < n - 1; i++)
            {
                targetVector[i] = knots[i].ScaleBy(2).Plus(knots[i + 1]).ScaleBy(2);
            }
            targetVector[targetVector.Length - 1] = knots[n - 1].ScaleBy(8).Plus(knots[n]);
            return targetVector;
        }

        private static float[] ConstructLowerDiagonalVector(int length)
        {
            var lowerDiagonalVector = new float[length];
            for (var i = 0; i < lowerDiagonalVector.Length - 1; i++)
            {
                lowerDiagonalVector[i] = 1;
            }
            // For length 1 (n = 2) the loop is skipped and the single entry is 2.
            lowerDiagonalVector[lowerDiagonalVector.Length - 1] = 2;
            return lowerDiagonalVector;
        }

        private static float[] ConstructMainDiagonalVector(int n)
        {
            var mainDiagonalVector = new float[n];
            mainDiagonalVector[0] = 2;
            for (var i = 1; i < mainDiagonalVector.Length - 1; i++)
            {
                mainDiagonalVector[i] = 4;
            }
            // For n = 2 the loop is skipped and the vector is just 2, 7.
            mainDiagonalVector[mainDiagonalVector.Length - 1] = 7;
            return mainDiagonalVector;
        }

        private static float[] ConstructUpperDiagonalVector(int length)
        {
            var upperDiagonalVector = new float[length];
            for (var i = 0; i < upperDiagonalVector.Length; i++)
            {
                upperDiagonalVector[i] = 1;
            }
            return upperDiagonalVector;
        }

        private static void AppendCurveToPath(SKPath path, KeyPoint control1, KeyPoint control2, KeyPoint targetKnot)
        {
            path.CubicTo(control1.GetX(), control1.GetY(), control2.GetX(), control2.GetY(), targetKnot.GetX(),
                targetKnot.GetY());
        }
    }
}
