/*
 * Tests of device listing and of the Config flag, with the devices taken from the OW_STUB_DEVICES
 * list that each test sets before it calls GetDevices. The tests expect one device for each entry,
 * in the listed order, with size and product ID given by its letter.
 */
using System;
using OWLIFT;
using Xunit;

namespace OWLIFT.Tests
{
    public class DeviceTests
    {
        public DeviceTests()
        {
            Environment.SetEnvironmentVariable("OW_STUB_DEVICES", "A,B");
        }

        [Fact]
        public void GetDevicesListsEachDeviceWithItsType()
        {
            OwDev[] devs = OwDev.GetDevices();

            Assert.Equal(2, devs.Length);
            Assert.Equal(Const.OWLIFT_TYPE_A_PID, devs[0].ProductID);
            Assert.Equal(new[] { 80, 60 }, new int[] { devs[0].FrameWidth, devs[0].FrameHeight });
            Assert.Equal(Const.OWLIFT_TYPE_B_PID, devs[1].ProductID);
            Assert.Equal(new[] { 160, 120 }, new int[] { devs[1].FrameWidth, devs[1].FrameHeight });
            Assert.NotEqual(devs[0].SerialNumberAsUINT64, devs[1].SerialNumberAsUINT64);
        }

        [Fact]
        public void GetDevicesWithoutDevicesGivesAnEmptyArray()
        {
            // A list with only empty entries gives an empty array, not an exception.
            Environment.SetEnvironmentVariable("OW_STUB_DEVICES", ",");
            Assert.Empty(OwDev.GetDevices());
        }

        [Fact]
        public void GetDevicesWithADeviceWithoutTheSensorThrows()
        {
            Environment.SetEnvironmentVariable("OW_STUB_DEVICES", "A,X");
            // One unsupported entry makes the whole call throw, rather than being skipped.
            var e = Assert.Throws<OwException>(() => OwDev.GetDevices());
            Assert.Equal(OwStatus.DEVICE_UNSUPPORTED, e.Status);
        }

        [Fact]
        public void ConfigAlwaysOnDecidesWhetherTheDeviceIsActive()
        {
            OwDev dev = OwDev.GetDevices()[0];

            dev.Config = OwConfigFlag.ALWAYS_ON;
            // The flag is read back through a new lookup, so it is expected to belong to the
            // device itself rather than to the OwDev object.
            Assert.True(OwDev.GetDevices()[0].Active);
            dev.Config = 0;
            Assert.False(dev.Active);
        }

        [Fact]
        public void ConfigWithAnUnknownFlagThrowsWithTheStatusAndMessage()
        {
            OwDev dev = OwDev.GetDevices()[0];

            var e = Assert.Throws<OwException>(() => dev.Config = (OwConfigFlag)0x2);
            Assert.Equal(OwStatus.INVALID_VALUE, e.Status);
            Assert.NotEmpty(e.Message);
            // The error comes from a checked value, so there is no host error code to report.
            Assert.Equal(OwHostErrorCode.OK, e.HostErrorCode);
        }
    }
}
