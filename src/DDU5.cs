/*
 * Opens the port as a real serial port and reads the device version into currentVersion.
 */
using SerialPortLib;
using System;

namespace DeviceUpdater
{
    public class DDU5
    {
        public string currentVersion;

        public DDU5(string comPort)
        {
            Serial s = new Serial();
            s.openSerial(comPort, 2);
            // Returns before the reply arrives, so currentVersion stays null until then.
            getVersion(s);
        }

        private async void getVersion(Serial port)
        {
            currentVersion = await port.getVersion();
            port.closeSerial(2);
        }
    }
}
