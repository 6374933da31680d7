/*
 * Opens the port through the SerialPortLib input and reads the device version into currentVersion.
 * It keeps the Serial object so resetInBootLoader can later send its reset byte.
 */
using System.IO.Ports;
using System.Threading.Tasks;
using Microsoft.Win32;
using System;
using SerialPortLib;

namespace DeviceUpdater
{
    public class PICDevice
    {
        public string currentVersion;
        Serial ser;

        public PICDevice(string comPort)
        {
            ser = new Serial();
            ser.openSerial(comPort, 1);
            getVersion(ser);
        }

        private async void getVersion(Serial port)
        {
            currentVersion = await port.getVersion();
            try
            {
                port.closeSerial(1);
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Sends the single reset byte and drops the Serial object's port input. It then waits 500
        /// ms and always reports true.
        /// </summary>
        public async Task<bool> resetInBootLoader()
        {
            var resetCommand = new byte[] { 0x07 };
            ser.sendByte(resetCommand);
            Console.WriteLine("Resetting in BL mode");
            ser.serialPort = null;
            await Task.Delay(500);
            return true;
        }
    }
}
