/*
 * Main blocks on events that the callbacks set: first until the fifth captured frame, then until
 * playback reports its end. The capture callback reuses one decode buffer and one temperature
 * table for every frame. Recording is set up and started before capture starts and is stopped only
 * after capture stops, so the file holds the frames that were printed. An OwException from any
 * step is reported by its status and ends the run with exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using OWLIFT;

namespace OWLIFT.Example
{
    /// <summary>
    /// Lists the devices, records a few frames of the first one while printing their temperature
    /// range, then plays the recording back.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            try
            {
                OwDev[] devs = OwDev.GetDevices();
                foreach (OwDev d in devs)
                    Console.WriteLine("device {0:X4}:{1:X4} serial {2:X16} firmware {3:X4}, {4} x {5} pixels",
                        d.VendorID, d.ProductID, d.SerialNumberAsUINT64, d.FirmwareVersion, d.FrameWidth, d.FrameHeight);
                // The device list has already been printed, so an empty list still gives output
                // before the exit with 1.
                if (devs.Length == 0)
                    return 1;

                OwDev dev = devs[0];
                dev.Config = OwConfigFlag.ALWAYS_ON;
                Console.WriteLine("active: {0}", dev.Active);

                // The table takes one ushort per pixel, and the TEMPERATURE_16 decode takes two
                // bytes per pixel.
                var temps = new ushort[dev.FrameWidth * dev.FrameHeight];
                var decoded = new byte[temps.Length * 2];
                var enough = new ManualResetEvent(false);
                int frames = 0;
                dev.CaptureSetup(OwFrameRate.F8P6, buf =>
                {
                    dev.Decode(buf, decoded, OwDecodeType.TEMPERATURE_16);
                    dev.GetTempTable(temps);
                    // The table is read as hundredths of a kelvin. For example, 29320 gives 293.20
                    // − 273.15 = 20.05 C.
                    Console.WriteLine("frame {0}: {1:F2} .. {2:F2} C", new LepTelemetryDataLineA(dev, buf).FrameCounter,
                        temps.Min() / 100.0 - 273.15, temps.Max() / 100.0 - 273.15);
                    // The fifth frame releases the wait below, and capture is stopped from Main.
                    if (++frames == 5)
                        enough.Set();
                });

                string path = Path.Combine(Path.GetTempPath(), "owlift-example.owr");
                dev.FileWriteSetup(path);
                dev.FileWriteStart();
                dev.CaptureStart();
                enough.WaitOne();
                dev.CaptureStop();
                dev.FileWriteStop();

                var ended = new ManualResetEvent(false);
                int played = 0;
                // The returned handle plays the file. Its end callback sets the second event, and
                // the frame callback only counts frames.
                OwDev player = OwDev.FileReadSetup(path, buf => played++, () => ended.Set());
                player.CaptureStart();
                ended.WaitOne();
                player.CaptureStop();
                // FileTimeLength is divided by 1e7 to print it in seconds.
                Console.WriteLine("played {0} of {1} frames, {2:F3} s", played, player.FileFrames, player.FileTimeLength / 1e7);
                return 0;
            }
            catch (OwException e)
            {
                Console.WriteLine("{0}: {1}", e.Status, e.Message);
                return 1;
            }
        }
    }
}
