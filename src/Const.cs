/*
 * Holds shared defaults and limits: a default decode temperature range, a noise filter threshold
 * default with its minimum and maximum, and two device product identifiers.
 */
namespace OWLIFT
{
    public static class Const
    {
        public static readonly int OWDECODE_RANGE_MIN_TEMP_DEFAULT = 28914;
        public static readonly int OWDECODE_RANGE_MAX_TEMP_DEFAULT = 32114;

        public static readonly int OWDECODE_NOISE_FILTER_THRESHOLD_DEFAULT = 50;
        public static readonly int OWDECODE_NOISE_FILTER_THRESHOLD_MIN = 1;
        public static readonly int OWDECODE_NOISE_FILTER_THRESHOLD_MAX = 100;

        public static readonly int OWLIFT_TYPE_A_PID = 0x2300;
        public static readonly int OWLIFT_TYPE_B_PID = 0x2301;
    }
}
