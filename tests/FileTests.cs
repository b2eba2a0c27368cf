/*
 * Tests of recording and playback, each with its own temporary file that Dispose deletes. Record
 * writes frames from device A while CaptureTests.Capture collects the same frames, so the tests
 * can compare played frames with recorded ones. Open returns a playback handle that collects
 * played frames under a lock, and its end callback counts ends and sets an auto-reset event.
 * PlayToEnd starts this handle and waits up to 10 seconds for that event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using OWLIFT;
using Xunit;

namespace OWLIFT.Tests
{
    public class FileTests : IDisposable
    {
        OwDev m_dev;
        string m_path = Path.GetTempFileName();
        List<byte[]> m_played = new List<byte[]>();
        int m_ends;
        /// <summary>
        /// Auto-reset, so each wait consumes one end signal, and a later playback needs a new one.
        /// </summary>
        AutoResetEvent m_end = new AutoResetEvent(false);

        public FileTests()
        {
            Environment.SetEnvironmentVariable("OW_STUB_DEVICES", "A,B");
            m_dev = OwDev.GetDevices()[0];
        }

        public void Dispose()
        {
            File.Delete(m_path);
        }

        List<byte[]> Record(int count)
        {
            // Writing is set up and started before capture, so every captured frame reaches the
            // file.
            m_dev.FileWriteSetup(m_path);
            m_dev.FileWriteStart();
            List<byte[]> frames = CaptureTests.Capture(m_dev, OwFrameRate.F25P9, count);
            m_dev.FileWriteStop();
            return frames;
        }

        OwDev Open()
        {
            return OwDev.FileReadSetup(m_path, buf => { lock (m_played) m_played.Add(buf); }, () => { m_ends++; m_end.Set(); });
        }

        void PlayToEnd(OwDev player)
        {
            player.CaptureStart();
            Assert.True(m_end.WaitOne(10000));
            player.CaptureStop();
        }

        static DateTime ToDateTime(OwDateTime t)
        {
            // The DateTime constructor throws if a field is out of range, for example a month of
            // 0.
            return new DateTime(t.year, t.month, t.day, t.hour, t.minute, t.second, t.millisecond);
        }

        [Fact]
        public void RecordingDuringCaptureKeepsEveryFrameForPlayback()
        {
            List<byte[]> frames = Record(3);
            OwDev player = Open();

            PlayToEnd(player);
            Assert.Equal(frames, m_played);
            // A single playback to the end must call the end callback exactly once.
            Assert.Equal(1, m_ends);
            Assert.Equal((uint)frames.Count, player.FileFrames);
            Assert.Equal(OwStatus.OK, m_dev.FileError);
            Assert.False(player.IsRealDevice);
        }

        [Fact]
        public void PassiveRecordingSpacesTheFramesByTheRateGiven()
        {
            var frame = new byte[m_dev.FrameWidth * (m_dev.FrameHeight + m_dev.FooterLines) * 2];
            // Ten frames a second are given here. Three frames then have two gaps of 0.1 s, which
            // is 2,000,000 units of 100 ns, the length checked below.
            m_dev.FileWritePassiveSetup(m_path, 10, 1);
            for (int i = 0; i < 3; i++)
                m_dev.FileWritePassiveAdd(frame);
            // A frame of the wrong size is refused.
            Assert.Equal(OwStatus.INVALID_VALUE, Assert.Throws<OwException>(() => m_dev.FileWritePassiveAdd(new byte[2])).Status);
            m_dev.FileWriteStop();
            OwDev player = Open();

            Assert.Equal(3u, player.FileFrames);
            Assert.Equal(2000000ul, player.FileTimeLength);
        }

        [Fact]
        public void RecordingRejectsAWrongOrderBadRatesAndUnwritablePaths()
        {
            Assert.Equal(OwStatus.INVALID_STATE, Assert.Throws<OwException>(() => m_dev.FileWriteStart()).Status);
            Assert.Equal(OwStatus.INVALID_VALUE, Assert.Throws<OwException>(() => m_dev.FileWritePassiveSetup(m_path, 0, 1)).Status);
            // The temporary file is used as a directory, so the path cannot be created.
            string bad = Path.Combine(m_path, "x.owr");
            Assert.Equal(OwStatus.FILE_IO_ERROR, Assert.Throws<OwException>(() => m_dev.FileWriteSetup(bad)).Status);
            m_dev.FileWriteSetup(m_path);
            // Stopping after setup but before FileWriteStart is refused.
            Assert.Equal(OwStatus.INVALID_STATE, Assert.Throws<OwException>(() => m_dev.FileWriteStop()).Status);
        }

        [Fact]
        public void PlaybackSeeksPausesAndReportsItsPosition()
        {
            List<byte[]> frames = Record(3);
            OwDev player = Open();
            // The head offset plus the length is the time of the last frame.
            ulong last = player.FileHeadTimeOffset + player.FileTimeLength;
            DateTime head = ToDateTime(player.FileHeadDateTime);
            Assert.InRange(DateTime.Now - head, TimeSpan.Zero, TimeSpan.FromMinutes(1));

            player.FileReadSeek(last);
            PlayToEnd(player);
            Assert.Equal(new[] { frames[2] }, m_played);
            // After a seek to the last time, only the third frame plays, and it is numbered 2,
            // counting from 0.
            Assert.Equal(2u, player.FileCurrentFrameNumber);
            Assert.Equal(last, player.FileCurrentTimeOffset);
            // Dividing the length by 10000 turns 100 ns units into whole milliseconds. The local
            // time of the last frame must lie exactly that far after the head time.
            Assert.Equal(TimeSpan.FromMilliseconds(player.FileTimeLength / 10000), ToDateTime(player.FileCurrentLocalDateTime) - head);
            // A seek even one unit past the last frame is refused.
            Assert.Equal(OwStatus.INVALID_VALUE, Assert.Throws<OwException>(() => player.FileReadSeek(last + 1)).Status);

            m_played.Clear();
            player.FileReadSeek(player.FileHeadTimeOffset);
            // The check at the end expects playback to take at least twice the recorded length, as
            // at half speed, even after the speed is set to 0.
            player.FileReadSpeed = 0.5;
            player.FileReadSpeed = 0;
            // The pause is set before start, so no frame may be delivered until FileReadResume.
            player.FileReadPause();
            player.CaptureStart();
            Thread.Sleep(300);
            Assert.True(player.FileReadPaused);
            Assert.Empty(m_played);
            var watch = Stopwatch.StartNew();
            player.FileReadResume();
            Assert.True(m_end.WaitOne(10000));
            player.CaptureStop();
            Assert.Equal(frames, m_played);
            // Stopwatch ticks and the file length are both in 100 ns units here.
            Assert.InRange(watch.Elapsed.Ticks, 2 * (long)player.FileTimeLength, long.MaxValue);
        }

        [Fact]
        public void OpeningAMissingOrForeignFileFails()
        {
            File.WriteAllText(m_path, "not a recording, just text long enough to fill a header");
            Assert.Equal(OwStatus.INVALID_FILE_FORMAT, Assert.Throws<OwException>(() => Open()).Status);
            File.Delete(m_path);
            Assert.Equal(OwStatus.FILE_IO_ERROR, Assert.Throws<OwException>(() => Open()).Status);
        }

        [Fact]
        public void TimeBasedAGCTakesItsRangeFromTheWholeRecording()
        {
            List<byte[]> frames = Record(5);
            OwDev player = Open();
            var perFrame = new byte[m_dev.FrameWidth * m_dev.FrameHeight];
            var timeBased = new byte[perFrame.Length];

            player.Decode(frames[0], perFrame, OwDecodeType.LINEAR_AGC_GRAY_8);
            // The range is taken over the whole recording, from its head to its end. The linear
            // AGC of the first frame then no longer reaches 255.
            player.FileTimeBasedAGCSetup(true, 1, player.FileHeadTimeOffset, player.FileHeadTimeOffset + player.FileTimeLength);
            player.TimeBasedAGC = true;
            player.Decode(frames[0], timeBased, OwDecodeType.LINEAR_AGC_GRAY_8);
            Assert.Equal(255, perFrame.Max());
            Assert.InRange(timeBased.Max(), 1, 254);

            // The device handle is not a playback handle, so the setup is refused.
            Assert.Equal(OwStatus.INVALID_STATE, Assert.Throws<OwException>(() => m_dev.FileTimeBasedAGCSetup(true, 1, 0, 1)).Status);
            Assert.Equal(OwStatus.INVALID_VALUE, Assert.Throws<OwException>(() => player.FileTimeBasedAGCSetup(true, 0, 0, 1)).Status);
            // A start time after the end time is refused.
            Assert.Equal(OwStatus.INVALID_VALUE, Assert.Throws<OwException>(() => player.FileTimeBasedAGCSetup(true, 1, 1, 0)).Status);
        }
    }
}
