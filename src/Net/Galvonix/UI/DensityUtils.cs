/*
 * Converts sizes between pixels and dp or sp using display densities stored statically by Init.
 * Every conversion throws while density is not positive, which includes any call made before Init.
 */
using System;

namespace Net.Galvonix.UI
{
    public class DensityUtils
    {
        public static float density
        {
            private set;
            get;
        }

        public static float scaledDensity
        {
            private set;
            get;
        }

        public DensityUtils()
        {
        }

        public static void Init(float _density, float _scaledDensity = -1)
        {
            density = _density;
            // A missing or non-positive scaled density falls back to the plain density.
            scaledDensity = (_scaledDensity <= 0 ? _density : _scaledDensity);
        }

        public static int px2dip(float pxValue)
        {
            if (density <= 0)
                throw new Exception("DensityUtils density no inited");
            // Adding 0.5 before truncating rounds positive values: 25 px at density 2 gives 12.5 +
            // 0.5 = 13.
            return (int)(pxValue / density + 0.5f);
        }

        public static float dp2px(float dpValue)
        {
            if (density <= 0)
                throw new Exception("DensityUtils density no inited");
            // Callers that cast the result to int get rounding: 3 dp at density 2.75 gives 8.25 +
            // 0.5 = 8.75, which becomes 8.
            return (float)(dpValue * density + 0.5);
        }

        public static float sp2px(float spValue)
        {
            if (density <= 0)
                throw new Exception("DensityUtils scaledDensity no inited");
            return spValue * scaledDensity + 0.5f;
        }

        public static float px2sp(float pxValue)
        {
            if (density <= 0)
                throw new Exception("DensityUtils scaledDensity no inited");
            return pxValue / scaledDensity + 0.5f;
        }
    }
}
