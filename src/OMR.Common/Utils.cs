/*
 * Clamp bounds v to min..max; 5.0.Clamp(0, 3) gives 3.
 */
namespace OMR.Common.Utils
{
    public static class NumberExtensions
    {
        public static double Clamp(this double v, double min, double max) => v < min ? min : (v > max ? max : v);
    }
}
