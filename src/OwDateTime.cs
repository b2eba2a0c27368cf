namespace OWLIFT
{
    /// <summary>
    /// Local date and time of a recorded frame, laid out as the native library fills it.
    /// </summary>
    public struct OwDateTime
    {
        public ushort year;
        public ushort month;
        public ushort day;
        public ushort hour;
        public ushort minute;
        public ushort second;
        public ushort millisecond;
    }
}
