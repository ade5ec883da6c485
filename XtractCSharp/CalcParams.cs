/*
 * Holds numeric tolerances, thresholds and physical masses as static members. The const ones are
 * fixed at compile time; the static fields can be reassigned at runtime.
 */
namespace XtractCSharp
{
    public class CalcParams
    {
        /// <summary>
        /// Float and Double should be different numerically
        /// </summary>
        public const double EPS = 1E-10;
        public const int DECONV_CYCLE_SPAN = 2;
        public const int DECONV_MIN_WIN_GAP = 2;
        public const int DECONV_COMMON_WIN_NUM = 5;
        public const int DECONV_COMMON_THRESHOLD = 3;
        public const int MAX_ASSUME_ISOTOPE = 7;
        public const double MAX_WINDOW_DIFF = 0.001;
        public const double ABIntenseThresholdMS1 = 0.01;
        public const double ABIntenseThresholdMS2 = 0.03;
        public static double BACKGROUND_THRESHOLD_DIAUMPIRE = 1;
        /// <summary>
        /// Is the mass gap between adjacent isotope peaks, the 13C minus 12C difference in daltons.
        /// </summary>
        public static double ISOTOPE_MASS_C = 1.0033554000000002;
        public static double DEISOTOPE_2ND_INTENSE_MAX_RATIO = 0.95;
        public static int DEISOTOPE_MIN_SUPPORT_NUM = 3;
        /// <summary>
        /// Gives index offsets for reading a position together with its two neighbours.
        /// </summary>
        public static int[] NEARINDS = { -1, 0, 1 };
        /// <summary>
        /// (Neutral proton atom)
        /// </summary>
        public static double ATOM_MASS_PROTON = 1.00727647012;
    }
}
