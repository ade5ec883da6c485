/*
 * Holds fixed constants: MS1 and MS2 ppm error tolerances, window overlap and count limits, and an
 * intensity-ratio cutoff.
 */
namespace Xtract
{
    class TmpParamStore
    {
        public const double MS1ERRPPM = 10.0;
        public const double MS2ERRPPM = 20.0;
        public const double ALLOWED_WINDOW_OVERLAP = 10.0;
        public const int MAXWIN = 1000;
        public const double DECONV_PEAK_INTENSITY_RATIO_THRESHOLD = 0.001;
    }
}
