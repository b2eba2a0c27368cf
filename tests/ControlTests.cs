/*
 * Tests of device controls outside capture, each run on a fresh lookup of the two devices that
 * OW_STUB_DEVICES lists. The tests cover looking up a device by its capture filter, losing and
 * reconnecting a device when the variable changes, reading back corrections, and storing command
 * words. The variable is read again while a test runs, so changing it partway through changes
 * which devices count as present.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using OWLIFT;
using Xunit;

namespace OWLIFT.Tests
{
    public class ControlTests
    {
        public ControlTests()
        {
            Environment.SetEnvironmentVariable("OW_STUB_DEVICES", "A,B");
        }

        [Fact]
        public void CaptureFilterFindsItsOwnDevice()
        {
            OwDev second = OwDev.GetDevices()[1];
            // The pointer comes from the COM object of the second device's filter, so the lookup
            // must find that device and not the first one.
            IntPtr filter = Marshal.GetIUnknownForObject(second.CaptureFilter);

            OwDev found = OwDev.GetDeviceByCaptureFilter(filter);
            Assert.Equal(second.SerialNumberAsUINT64, found.SerialNumberAsUINT64);

            // A pointer that no device's filter has is expected to give DEVICE_NOT_FOUND.
            var e = Assert.Throws<OwException>(() => OwDev.GetDeviceByCaptureFilter(new IntPtr(16)));
            Assert.Equal(OwStatus.DEVICE_NOT_FOUND, e.Status);
        }

        [Fact]
        public void AGoneDeviceIsDisconnectedUntilReconnected()
        {
            OwDev dev = OwDev.GetDevices()[1];
            dev.CaptureSetup(OwFrameRate.F8P6, buf => { });

            // Dropping B from the list makes the device that is already open count as
            // disconnected, and capture then refuses to start.
            Environment.SetEnvironmentVariable("OW_STUB_DEVICES", "A");
            Assert.True(dev.Disconnected);
            var e = Assert.Throws<OwException>(() => dev.CaptureStart());
            Assert.Equal(OwStatus.DEVICE_NOT_READY, e.Status);

            Environment.SetEnvironmentVariable("OW_STUB_DEVICES", "A,B");
            // Listing B again does not clear the flag; only Reconnect does.
            Assert.True(dev.Disconnected);
            dev.Reconnect();
            Assert.False(dev.Disconnected);
        }

        [Fact]
        public void CorrectionsReadBackWhatWasSet()
        {
            OwDev dev = OwDev.GetDevices()[0];
            dev.CircumferenceCorrection = true;
            dev.NoiseFilter = true;
            dev.Undistortion = true;
            dev.SetWindowCorrection(OwWindowCorrectionType.GAT05_STD_HOUSING, 7);
            OwWindowCorrectionType type;
            int reserved;
            dev.GetWindowCorrection(out type, out reserved);

            Assert.True(dev.CircumferenceCorrection && dev.NoiseFilter && dev.Undistortion);
            Assert.Equal(OwWindowCorrectionType.GAT05_STD_HOUSING, type);
            Assert.Equal(7, reserved);
            Assert.Equal(Const.OWDECODE_NOISE_FILTER_THRESHOLD_DEFAULT, dev.NoiseFilterThreshold);
            // The test expects a threshold out of range to be clamped, so 1000 reads back as the
            // maximum and 0 as the minimum, with no exception.
            dev.NoiseFilterThreshold = 1000;
            Assert.Equal(Const.OWDECODE_NOISE_FILTER_THRESHOLD_MAX, dev.NoiseFilterThreshold);
            dev.NoiseFilterThreshold = 0;
            Assert.Equal(Const.OWDECODE_NOISE_FILTER_THRESHOLD_MIN, dev.NoiseFilterThreshold);
        }

        [Fact]
        public void ReflectionCorrectionFileMustExist()
        {
            OwDev dev = OwDev.GetDevices()[0];
            string path = Path.GetTempFileName();

            // The temporary file exists at this point, so it is accepted. After it is deleted, the
            // same path fails with FILE_IO_ERROR.
            dev.SetReflectionCorrectionFile(path);
            File.Delete(path);
            var e = Assert.Throws<OwException>(() => dev.SetReflectionCorrectionFile(path));
            Assert.Equal(OwStatus.FILE_IO_ERROR, e.Status);
        }

        [Fact]
        public void CommandsKeepTheWordsSetForEachCommand()
        {
            OwDev dev = OwDev.GetDevices()[0];
            dev.CommandSet(0x0100, 0x0010, new ushort[] { 1, 2 });
            var words = new ushort[3];
            var other = new ushort[] { 9 };

            dev.CommandGet(0x0100, 0x0010, words);
            dev.CommandGet(0x0100, 0x0014, other);
            // The words are kept for each command. A longer buffer gets zeros after the two stored
            // words, and a command that was never set overwrites the 9 with 0.
            Assert.Equal(new ushort[] { 1, 2, 0 }, words);
            Assert.Equal(new ushort[] { 0 }, other);
            dev.CommandRun(0x0100, 0x0012);

            // An empty buffer is refused.
            var e = Assert.Throws<OwException>(() => dev.CommandGet(0x0100, 0x0010, new ushort[0]));
            Assert.Equal(OwStatus.INVALID_VALUE, e.Status);
        }
    }
}
