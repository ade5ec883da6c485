/*
 * Groups numeric settings as public static members with no logic of their own. The const members
 * are fixed at compile time, while the static fields can be reassigned at runtime by any code.
 */
namespace Xtract
{
    public class CalcParams
    {
        public static double ISOTOPE_MASS_C = 1.0033554000000002;

        public static double DEISOTOPE_2ND_INTENSE_MAX_RATIO = 0.95;

        public static int DEISOTOPE_MIN_SUPPORT_NUM = 3;

        public static int[] NEARINDS = new int[] { -1, 0, 1 };

        public const double EPS = 1e-10;

        public static double ATOM_MASS_PROTON = 1.00727647012;

        public const int DECONV_CYCLE_SPAN = 2;

        public const int DECONV_MIN_WIN_GAP = 2;

        public const int DECONV_COMMON_WIN_NUM = 5;

        public const int DECONV_COMMON_THRESHOLD = 3;

        public const int MAXAssumeIsotope = 7;
    }
}
