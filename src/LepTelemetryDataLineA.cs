/*
 * Reads telemetry fields from a frame buffer, where telemetry begins right after the pixel data.
 * Each property reads a fixed 16-bit word index: single words are big-endian, 32-bit values are
 * two big-endian words with the low word first, and arrays are consecutive words. Nothing is
 * cached, so every property access reads the buffer again and reflects any later change to it.
 */
namespace OWLIFT
{
    public class LepTelemetryDataLineA
    {
        byte[] m_buf;
        int m_pos;

        public LepTelemetryDataLineA(OwDev dev, byte[] buf)
        {
            m_buf = buf;
            // Skips the pixel area at two bytes per pixel; for example, a 4 by 3 frame puts
            // telemetry word 0 at byte 24.
            m_pos = dev.FrameWidth * dev.FrameHeight * 2;
        }

        /// <summary>
        /// Word index i maps to byte m_pos + 2*i, with the high byte first, so bytes 0x12, 0x34
        /// give 0x1234; indexing past the buffer end throws IndexOutOfRangeException.
        /// </summary>
        ushort GetUInt16(int i)
        {
            i = m_pos + (i << 1);

            return (ushort)((m_buf[i+0] << 8) + m_buf[i+1]);
        }

        /// <summary>
        /// Bytes 0x11 0x22 0x33 0x44 give 0x33441122, because the first word becomes the low half
        /// and the second word the high half.
        /// </summary>
        uint GetUInt32(int i)
        {
            i = m_pos + (i << 1);

            return (uint)m_buf[i+0] << 8 | (uint)m_buf[i+1] | (uint)m_buf[i+2] << 24 | (uint)m_buf[i+3] << 16;
        }

        /// <summary>
        /// Allocates a new array on each call, so changing the result leaves the buffer untouched;
        /// n of zero yields an empty array.
        /// </summary>
        ushort[] GetUInt16Array(int i, int n)
        {
            ushort[] a = new ushort[n];

            for (int j = 0; j < n; j ++)
                a[j] = GetUInt16(i + j);

            return a;
        }

        /// <summary>
        /// Arguments are word indexes, not byte offsets; TimeCounter uses words 1 and 2, which is
        /// why StatusBits starts at word 3.
        /// </summary>
        public ushort TelemetryRevision { get { return GetUInt16(0); } }
        public uint TimeCounter { get { return GetUInt32(1); } }
        public uint StatusBits { get { return GetUInt32(3); } }
        public ushort[] ModuleSerial { get { return GetUInt16Array(5, 8); } }
        public ushort[] SoftwareRevision { get { return GetUInt16Array(13, 4); } }
        /// <summary>
        /// Words 17 through 19 fall between SoftwareRevision, which ends at word 16, and
        /// FrameCounter; no property reads them.
        /// </summary>
        public uint FrameCounter { get { return GetUInt32(20); } }
        public ushort FrameMean { get { return GetUInt16(22); } }
        public ushort FPATemp_InCounts { get { return GetUInt16(23); } }
        public ushort FPATemp_Kx100  { get { return GetUInt16(24); } }
        public ushort HousingTemp_InCounts { get { return GetUInt16(25); } }
        public ushort HousingTemp_Kx100 { get { return GetUInt16(26); } }
        public ushort FPATempFFC_Kx100 { get { return GetUInt16(29); } }
        public uint FPATempFFC_TimeCounter { get { return GetUInt32(30); } }
        public ushort HousingTempFFC_Kx100 { get { return GetUInt16(32); } }
        public ushort AGC_ROI { get { return GetUInt16(34); } }
        public ushort AGC_ClipLimitHigh { get { return GetUInt16(38); } }
        public ushort AGC_ClipLimitLow { get { return GetUInt16(39); } }
        public ushort Log2OfFFCFrames { get { return GetUInt16(74); } }
        public ushort Emissivity_x8192 { get { return GetUInt16(99); } }
        public ushort BackgroundTemp_Kx100 { get { return GetUInt16(100); } }
        public ushort AtmosphericTrans_x8192 { get { return GetUInt16(101); } }
        public ushort AtmosphericTemp_Kx100 { get { return GetUInt16(102); } }
        public ushort WindowTrans_x8192 { get { return GetUInt16(103); } }
        public ushort WindowReflect_x8192 { get { return GetUInt16(104); } }
        public ushort WindowTemp_Kx100 { get { return GetUInt16(105); } }
        public ushort WindowReflectTemp_Kx100 { get { return GetUInt16(106); } }
        public ushort GainMode { get { return GetUInt16(165); } }
        public ushort EffectiveGain { get { return GetUInt16(166); } }
        public ushort GainModeDesiredFlag { get { return GetUInt16(167); } }
        public ushort TempGainModeThresholdHtoL_degC { get { return GetUInt16(168); } }
        public ushort TempGainModeThresholdLtoH_degC { get { return GetUInt16(169); } }
        public ushort TempGainModeThresholdHtoL_K { get { return GetUInt16(170); } }
        public ushort TempGainModeThresholdLtoH_K { get { return GetUInt16(171); } }
        public ushort PopulationGainModeThresholdHtoL { get { return GetUInt16(174); } }
        public ushort PopulationGainModeThresholdLtoH { get { return GetUInt16(175); } }
        /// <summary>
        /// Reads words 182 through 185.
        /// </summary>
        public ushort[] GainModeROI { get { return GetUInt16Array(182, 4); } }
        public ushort TlinearEnabledState { get { return GetUInt16(208); } }
        public ushort TlinearResolution { get { return GetUInt16(209); } }
        public ushort SpotmeterMean { get { return GetUInt16(210); } }
        public ushort SpotmeterMax { get { return GetUInt16(211); } }
        public ushort SpotmeterMin { get { return GetUInt16(212); } }
        public ushort SpotmeterPopulation { get { return GetUInt16(213); } }
        public ushort SpotmeterROIStartRow { get { return GetUInt16(214); } }
        public ushort SpotmeterROIStartCol { get { return GetUInt16(215); } }
        public ushort SpotmeterROIEndRow { get { return GetUInt16(216); } }
        /// <summary>
        /// The highest word read is 217, so the buffer needs at least m_pos + 436 bytes for every
        /// property to succeed.
        /// </summary>
        public ushort SpotmeterROIEndCol { get { return GetUInt16(217); } }
    }
}
