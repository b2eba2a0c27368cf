/*
 * Tests of capture and decode against device A of the two that OW_STUB_DEVICES lists, with each
 * expected value taken from the scene that this device delivers. Every test first captures frames
 * through the shared Capture helper, which FileTests also uses. Kinds then decodes a frame and
 * reduces it to its sorted distinct pixel values, so an assertion can compare a whole image with a
 * short array. Decoding leaves a temperature table on the device that GetTempTable and
 * SetSubtractionTempTable read, so the order of calls within a test matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OWLIFT;
using Xunit;

namespace OWLIFT.Tests
{
    public class CaptureTests
    {
        OwDev m_dev;
        int m_pixels;

        /// <summary>
        /// The variable is set before GetDevices, so device 0 is the 80 x 60 type A that
        /// DeviceTests expects.
        /// </summary>
        public CaptureTests()
        {
            Environment.SetEnvironmentVariable("OW_STUB_DEVICES", "A,B");
            m_dev = OwDev.GetDevices()[0];
            m_pixels = m_dev.FrameWidth * m_dev.FrameHeight;
        }

        /// <summary>
        /// The callback takes a lock because it adds to the list while the test thread waits.
        /// Frames arriving between the signal and CaptureStop are also added, so the list can hold
        /// more than count frames. That is why callers take only the first ones. The test fails if
        /// the count is not reached within 10 seconds.
        /// </summary>
        internal static List<byte[]> Capture(OwDev dev, OwFrameRate rate, int count)
        {
            var frames = new List<byte[]>();
            var enough = new ManualResetEvent(false);
            dev.CaptureSetup(rate, buf => { lock (frames) { frames.Add(buf); if (frames.Count == count) enough.Set(); } });
            dev.CaptureStart();
            Assert.True(enough.WaitOne(10000));
            dev.CaptureStop();
            return frames;
        }

        // The distinct pixel values of a decoded frame, each read as a little-endian number.
        uint[] Kinds(byte[] frame, OwDecodeType type, int bytes)
        {
            // Each pixel is built from its bytes, lowest first. For example, with bytes = 2, the
            // bytes 0x88 and 0x72 give 0x7288 = 29320.
            var dst = new byte[m_pixels * bytes];
            m_dev.Decode(frame, dst, type);
            var v = new uint[m_pixels];
            for (int i = 0; i < dst.Length; i++)
                v[i / bytes] |= (uint)dst[i] << (8 * (i % bytes));
            return v.Distinct().OrderBy(x => x).ToArray();
        }

        [Fact]
        public void CaptureDeliversWholeFramesAtTheRateAskedUntilStopped()
        {
            // Starting before CaptureSetup is refused.
            Assert.Equal(OwStatus.INVALID_STATE, Assert.Throws<OwException>(() => m_dev.CaptureStart()).Status);

            List<byte[]> slow = Capture(m_dev, OwFrameRate.F8P6, 3);
            List<byte[]> fast = Capture(m_dev, OwFrameRate.F25P9, 3);
            int count = fast.Count;
            // The wait checks that no frame is delivered once CaptureStop has returned.
            Thread.Sleep(100);

            Assert.Equal(count, fast.Count);
            // Each delivered frame holds two bytes per pixel for the image rows plus the footer
            // lines.
            Assert.All(fast, f => Assert.Equal(m_dev.FrameWidth * (m_dev.FrameHeight + m_dev.FooterLines) * 2, f.Length));
            // The bounds on the third frame's time counter separate the slow rate from the fast
            // one.
            Assert.InRange(new LepTelemetryDataLineA(m_dev, slow[2]).TimeCounter, 232u, uint.MaxValue);
            Assert.InRange(new LepTelemetryDataLineA(m_dev, fast[2]).TimeCounter, 77u, 231u);
            // The capture is already stopped, so a second stop is refused. After CaptureRelease,
            // starting again needs a new CaptureSetup.
            Assert.Equal(OwStatus.INVALID_STATE, Assert.Throws<OwException>(() => m_dev.CaptureStop()).Status);
            m_dev.CaptureRelease();
            Assert.Equal(OwStatus.INVALID_STATE, Assert.Throws<OwException>(() => m_dev.CaptureStart()).Status);
        }

        [Fact]
        public void TelemetryCarriesTheRevisionAndRisingFrameCounters()
        {
            // Only the first three frames are kept, since Capture can return more.
            var tel = Capture(m_dev, OwFrameRate.F25P9, 3).Take(3).Select(f => new LepTelemetryDataLineA(m_dev, f)).ToList();

            Assert.All(tel, t => Assert.Equal(m_dev.SupportedTelemetryDataRevision, t.TelemetryRevision));
            // A fresh device is expected to count its frames from 1.
            Assert.Equal(new uint[] { 1, 2, 3 }, tel.Select(t => t.FrameCounter));
        }

        [Fact]
        public void DecodeGivesTheSceneAsTemperaturesAndImages()
        {
            byte[] frame = Capture(m_dev, OwFrameRate.F25P9, 1)[0];

            // Both values are whole tens, which matches a resolution of 10. Traced through
            // Program's conversion, 29320 and 30920 are 20.05 C and 36.05 C.
            Assert.Equal(new uint[] { 29320, 30920 }, Kinds(frame, OwDecodeType.TEMPERATURE_16, 2));
            Assert.Equal(10, m_dev.LastTempResolution);
            var table = new ushort[m_pixels];
            var temps = new byte[m_pixels * 2];
            m_dev.Decode(frame, temps, OwDecodeType.TEMPERATURE_16);
            m_dev.GetTempTable(table);
            // The table read after a TEMPERATURE_16 decode must match the decoded bytes, value for
            // value.
            Assert.Equal(temps, table.SelectMany(t => BitConverter.GetBytes(t)));

            Assert.Equal(new uint[] { 32, 160 }, Kinds(frame, OwDecodeType.GRAY_8, 1));
            Assert.Equal(new uint[] { 0, 255 }, Kinds(frame, OwDecodeType.LINEAR_AGC_GRAY_8, 1));
            Assert.Equal(new uint[] { 239, 255 }, Kinds(frame, OwDecodeType.NON_LINEAR_AGC_GRAY_8, 1));
            // The AGC range ends at 29000, below the coldest pixel at 29320, so the linear AGC
            // output is expected to be 0 everywhere.
            m_dev.AGCRange = new OwDecodeRange(0, 29000);
            Assert.Equal(new uint[] { 0 }, Kinds(frame, OwDecodeType.LINEAR_AGC_GRAY_8, 1));
            // The decode range is set to exactly the scene's two temperatures, so each palette
            // gives just its two extreme values.
            m_dev.DecodeRange = new OwDecodeRange(29320, 30920);
            Assert.Equal(new uint[] { 0, 255 }, Kinds(frame, OwDecodeType.GRAY_8, 1));
            Assert.Equal(new uint[] { 0x0000FF, 0xFFA500 }, Kinds(frame, OwDecodeType.BLUE_ORANGE_24, 3));
            Assert.Equal(new uint[] { 0xFF0000FF, 0xFFFF0000 }, Kinds(frame, OwDecodeType.RAINBOW_32, 4));

            var gray = new byte[m_pixels];
            var wide = new byte[m_pixels * 2];
            m_dev.Decode(frame, gray, OwDecodeType.GRAY_8);
            // The stride is twice the width. Only the first FrameWidth bytes of each row are
            // compared, because the rest of each row is padding.
            m_dev.Decode(frame, wide, (uint)m_dev.FrameWidth * 2, OwDecodeType.GRAY_8);
            Assert.Equal(gray, wide.Where((b, i) => i % (m_dev.FrameWidth * 2) < m_dev.FrameWidth));

            m_dev.FinishDecode();
            // FinishDecode drops the table, so reading it afterwards is refused.
            Assert.Equal(OwStatus.INVALID_STATE, Assert.Throws<OwException>(() => m_dev.GetTempTable(table)).Status);
        }

        [Fact]
        public void DecodeRejectsShortBuffersNarrowStridesAndUnknownTypes()
        {
            byte[] frame = Capture(m_dev, OwFrameRate.F25P9, 1)[0];
            var dst = new byte[m_pixels * 4];

            Assert.Equal(OwStatus.NOT_ENOUGH_SIZE, Assert.Throws<OwException>(() => m_dev.Decode(frame, new byte[m_pixels - 1], OwDecodeType.GRAY_8)).Status);
            // Device A is 80 pixels wide, so a stride of 79 is one byte short of a GRAY_8 row.
            Assert.Equal(OwStatus.INVALID_VALUE, Assert.Throws<OwException>(() => m_dev.Decode(frame, dst, 79, OwDecodeType.GRAY_8)).Status);
            Assert.Equal(OwStatus.INVALID_VALUE, Assert.Throws<OwException>(() => m_dev.Decode(frame, dst, (OwDecodeType)13)).Status);
            // No decode has run yet, so the table is not available.
            Assert.Equal(OwStatus.INVALID_STATE, Assert.Throws<OwException>(() => m_dev.GetTempTable(new ushort[m_pixels])).Status);
            m_dev.Decode(frame, dst, OwDecodeType.GRAY_8);
            // After a GRAY_8 decode the refusal is about size rather than state, so this decode
            // also leaves a table.
            Assert.Equal(OwStatus.NOT_ENOUGH_SIZE, Assert.Throws<OwException>(() => m_dev.GetTempTable(new ushort[m_pixels - 1])).Status);
        }

        [Fact]
        public void HighGainModeGivesHundredthsOfAKelvin()
        {
            m_dev.EnableHighGainMode();
            byte[] frame = Capture(m_dev, OwFrameRate.F25P9, 1)[0];

            // The expected values are 5 lower than in the normal mode, and the resolution is 100
            // instead of 10.
            Assert.Equal(new uint[] { 29315, 30915 }, Kinds(frame, OwDecodeType.TEMPERATURE_16, 2));
            Assert.Equal(100, m_dev.LastTempResolution);
        }

        [Fact]
        public void GainTypeConversionsMapTheKindsOfOneType()
        {
            Assert.Equal(OwDecodeType.RAINBOW_32, OwDev.GetManualGainType(OwDecodeType.LINEAR_AGC_RAINBOW_32));
            Assert.Equal(OwDecodeType.LINEAR_AGC_RAINBOW_32, OwDev.GetLinearAutoGainType(OwDecodeType.NON_LINEAR_AGC_RAINBOW_32));
            Assert.Equal(OwDecodeType.NON_LINEAR_AGC_RAINBOW_32, OwDev.GetNonLinearAutoGainType(OwDecodeType.RAINBOW_32));
            // TEMPERATURE_16 has no manual-gain variant, so the conversion gives UNKNOWN.
            Assert.Equal(OwDecodeType.UNKNOWN, OwDev.GetManualGainType(OwDecodeType.TEMPERATURE_16));
        }

        [Fact]
        public void SubtractingTheFramesOwnTableLeavesZeroDifference()
        {
            byte[] frame = Capture(m_dev, OwFrameRate.F25P9, 1)[0];
            // This call only has to leave the frame's temperature table on the device, and its
            // result is discarded.
            Kinds(frame, OwDecodeType.TEMPERATURE_16, 2);
            var table = new ushort[m_pixels];
            m_dev.GetTempTable(table);

            m_dev.SetSubtractionTempTable(table);
            m_dev.SubtractionTemp = true;
            // Every pixel minus itself comes out as 27315, which Program's conversion turns into
            // 27315 / 100 − 273.15 = 0 C.
            Assert.Equal(new uint[] { 27315 }, Kinds(frame, OwDecodeType.TEMPERATURE_16, 2));
            Assert.Equal(OwStatus.INVALID_VALUE, Assert.Throws<OwException>(() => m_dev.SetSubtractionTempTable(new ushort[m_pixels - 1])).Status);
        }

        [Fact]
        public void AGCROIMaskLimitsTheLinearAGCToItsPixels()
        {
            byte[] frame = Capture(m_dev, OwFrameRate.F25P9, 1)[0];
            // The mask is indexed as [row, column], which is [FrameHeight, FrameWidth].
            var mask = new bool[m_dev.FrameHeight, m_dev.FrameWidth];

            m_dev.SetAGCROIMask(mask);
            // A mask with no pixel set gives the same result as no mask.
            Assert.Equal(new uint[] { 0, 255 }, Kinds(frame, OwDecodeType.LINEAR_AGC_GRAY_8, 1));
            for (int x = 0; x < m_dev.FrameWidth; x++)
                mask[0, x] = true;
            m_dev.SetAGCROIMask(mask);
            // With only the top row set, the AGC range comes from that row alone, and every pixel
            // is expected to come out as 0.
            Assert.Equal(new uint[] { 0 }, Kinds(frame, OwDecodeType.LINEAR_AGC_GRAY_8, 1));

            var e = Assert.Throws<OwException>(() => m_dev.SetAGCROIMask(new bool[m_dev.FrameHeight, m_dev.FrameWidth + 1]));
            Assert.Equal(OwStatus.INVALID_VALUE, e.Status);
        }
    }
}
