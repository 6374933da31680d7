/*
 * Runs xUnit tests on RaceDirector.Classes types against DeviceStandIn scripts on pseudo-terminal
 * ports and against USB port entries written to the registry. Each version test builds a device
 * object on a port, waits half a second for the version to be filled in, and then compares
 * currentVersion. The CurrentVersionTests all reuse one port name, which only works because tests
 * in the assembly run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using RaceDirector.Classes;
using Xunit;

// the versions are read by async void continuations, as in the window: no test may hold up their threads
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeviceUpdater.Tests
{
    public class DetectDevicesTests
    {
        /// <summary>
        /// AddPort writes keys of the form Enum\VID_xxxx&amp;PID_yyyy\instance\Device Parameters
        /// holding a PortName value. The lookup test expects Serial to find ports through this
        /// layout.
        /// </summary>
        private const string Enum = @"SYSTEM\CurrentControlSet\Enum\USB\";

        private static void AddPort(string device, string instance, string port)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Enum + device + @"\" + instance + @"\Device Parameters"))
            {
                key.SetValue("PortName", port);
            }
        }

        [Fact]
        public void LookupFindsThePortsOfOneProductOnly()
        {
            using (new DeviceStandIn("/dev/ttyACM6", "1.00"))
            using (new DeviceStandIn("/dev/ttyACM7", "1.00"))
            using (new DeviceStandIn("/dev/ttyACM8", "1.00"))
            {
                // Two instances sit under PID E677 and one under E761. A lookup of E677 must give
                // both ports, sorted here because their order is not part of the check. E761 must
                // give its single port, and E762, which has no key at all, must give the string
                // "false".
                AddPort("VID_04D8&PID_E677", "1", "/dev/ttyACM6");
                AddPort("VID_04D8&PID_E677", "2", "/dev/ttyACM7");
                AddPort("VID_04D8&PID_E761", "1", "/dev/ttyACM8");
                try
                {
                    var serial = new Serial();
                    Assert.Equal(new[] { "/dev/ttyACM6", "/dev/ttyACM7" }, serial.lookupSerials("04D8", "E677").OrderBy(p => p));
                    Assert.Equal("/dev/ttyACM8", serial.lookupSerial("04D8", "E761"));
                    Assert.Equal("false", serial.lookupSerial("04D8", "E762"));
                }
                finally
                {
                    Registry.LocalMachine.DeleteSubKeyTree(Enum + "VID_04D8&PID_E677");
                    Registry.LocalMachine.DeleteSubKeyTree(Enum + "VID_04D8&PID_E761");
                }
            }
        }
    }

    public class CurrentVersionTests
    {
        private const string Port = "/dev/ttyACM9";

        [Fact]
        public async Task PicDeviceAnswersItsVersionAndResetsIntoItsBootloader()
        {
            using (var device = new DeviceStandIn(Port, "2.07"))
            {
                var pic = new PICDevice(Port);
                // The version arrives in the background after construction, so the test waits 500
                // ms before reading currentVersion. A slower answer would fail the test.
                await Task.Delay(500);
                Assert.Equal("2.07", pic.currentVersion);

                pic = new PICDevice(Port);
                await pic.resetInBootLoader();
                Assert.True(device.WaitFor("reset"));
            }
        }

        [Fact]
        public async Task Ddu5AnswersItsVersionWithDtrAndRtsOn()
        {
            using (new DeviceStandIn(Port, "1.15"))
            {
                var ddu5 = new DDU5(Port);
                await Task.Delay(500);
                Assert.Equal("1.15", ddu5.currentVersion);
            }
        }

        [Fact]
        public async Task CommandsGoThroughTheOpenPortAndGetOnlyTheirOwnAnswer()
        {
            using (var device = new DeviceStandIn(Port, "1.15"))
            {
                var ddu = new Serial();
                ddu.openSerial(Port, 2);
                Assert.Equal("1.15", await ddu.sendString("\x03"));
                ddu.SendData("\x07");
                Assert.True(device.WaitFor("reset"));
                ddu.closeSerial(2);

                var pic = new Serial();
                pic.openSerial(Port, 1);
                Assert.Equal("1.15", await pic.sendString("\x03"));
                // With 1, the test expects an empty answer to "\x07". The earlier "1.15" reply to
                // "\x03" must not be returned a second time.
                Assert.Equal("", await pic.sendString("\x07"));
                pic.closeSerial(1);
            }
        }

        [Fact]
        public async Task APortThatDoesNotExistOrGoesAwayGivesNoVersion()
        {
            var ddu10 = new DDU10("/dev/ttyACM99");
            var pic = new PICDevice("/dev/ttyACM99");
            await Task.Delay(500);
            Assert.True(string.IsNullOrEmpty(ddu10.currentVersion));
            Assert.True(string.IsNullOrEmpty(pic.currentVersion));

            var unplugged = new Serial();
            using (new DeviceStandIn(Port, "1.15"))
            {
                unplugged.openSerial(Port, 2);
            }
            Assert.Equal("", await unplugged.getVersion());
        }
    }

    public class OtherVersionsClassesTests
    {
        [Fact]
        public void LoggingStartsTheLogAndAppendsTimeStampedLines()
        {
            var log = new Logging();
            log.LogLine("first");
            log.LogAlways("second");
            string[] lines = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\Log\\log.txt");
            Assert.Equal("Start Device updater Log file", lines[0]);
            // Each logged line must be a four-digit year, month and day joined by hyphens, a
            // space, hours, minutes and seconds joined by colons, then " - " and the text.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d - first$", lines[1]);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d - second$", lines[2]);
            // A count of exactly three holds only if constructing Logging starts the file afresh,
            // as the header expected on its first line suggests.
            Assert.Equal(3, lines.Length);
        }

        [Fact]
        public void HidDeviceThatIsNotConnectedIsNotFoundAndGetsNothing()
        {
            var hid = new HidDevice();
            // These are the same vendor and product ids as in the registry test, written as
            // numbers. With no such HID device attached, deviceFound must be false, and
            // resetInBootLoader must then return without throwing.
            hid.connectDevice(0x04D8, 0xE677);
            Assert.False(hid.deviceFound);
            hid.resetInBootLoader();
        }
    }
}
