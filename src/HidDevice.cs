/*
 * Connects through HidSharp to the first local HID device with the given vendor and product IDs
 * whose input reports are 64 bytes long. After opening the stream, connectDevice starts a chain of
 * asynchronous reads: each ReadAsync callback appends the bytes to _dataBuffer, runs checkData and
 * handleCommand on them and issues the next read. It then sends a three-byte command. A received
 * message whose second byte is 0x03 sets firmwareVersion, and sendCommand writes only once
 * deviceFound is true.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace DeviceUpdater
{
    public class HidDevice
    {
        private HidSharp.HidDevice USBDevice;
        private DeviceList USBList;
        private HidStream USBStream;
        private byte[] USBBuffer;
        private IAsyncResult result;

        // Declaration of the event
        public event DataReceivedHandler DataReceived;

        private AutoResetEvent readEvent = new AutoResetEvent(false);
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private HidSharp.HidDevice _device;
        private HidStream _hidStream;
        private List<byte> _dataBuffer = new List<byte>();
        /// <summary>
        /// Set by connectDevice; sendCommand checks it before touching USBStream.
        /// </summary>
        public bool deviceFound;
        public string firmwareVersion;
        /// <summary>
        /// Holds the most recent buffer contents decoded as UTF-8 by checkData.
        /// </summary>
        public string receivedMessage = "";

        // Constructor
        public HidDevice()
        {
        }

        // Open the HID device
        public void connectDevice(int vid, int pid)
        {
            USBList = DeviceList.Local;
            // FirstOrDefault yields null when no device matches, which leads to the failure branch
            // below.
            USBDevice = USBList.GetHidDevices().FirstOrDefault(d => d.VendorID == vid && d.ProductID == pid && d.GetMaxInputReportLength() == 64);

            if (USBDevice != null && USBDevice.TryOpen(out USBStream))
            {
                Console.WriteLine($"Opened device {USBDevice} {USBDevice.GetMaxInputReportLength()}");
                // A read that waits 10000 ms raises TimeoutException in ReadAsync, which starts
                // another read.
                USBStream.ReadTimeout = 10000;
                // Sized report length plus one (65 for a 64-byte report), though each read asks
                // for 64 bytes at offset 0.
                USBBuffer = new byte[USBDevice.GetMaxInputReportLength()+1];
                deviceFound = true;
                // The read must start before the command is sent so that the reply can be caught.
                result = USBStream.BeginRead(USBBuffer, 0, 64, new AsyncCallback(ReadAsync), null);
                byte[] command = new byte[] { 0x02, 0x01, 0x03 };
                sendCommand(command);
            }
            else
            {
                Console.WriteLine("Failed to open device");
                deviceFound = false;
            }
        }

        public void resetInBootLoader()
        {
            byte[] command = new byte[] { 0x02, 0x02, 0x07 };
            sendCommand(command);
        }

        private void ReadAsync(IAsyncResult result)
        {
            try
            {
                // Completes the read begun by BeginRead and returns how many bytes arrived.
                int bytesRead = USBStream.EndRead(result);
                if (bytesRead > 0)
                {
                    string s = BitConverter.ToString(USBBuffer, 0, bytesRead);
                    Console.WriteLine("Data: " + s);

                    for (int i = 0; i < bytesRead; i++)
                    {
                        _dataBuffer.Add(USBBuffer[i]);
                    }

                    // Each read is handled as one message, because checkData clears the buffer
                    // afterwards.
                    checkData();
                }
                USBStream.BeginRead(USBBuffer, 0, 64, new AsyncCallback(ReadAsync), null);
            }
            catch (TimeoutException ex)
            {
                USBStream.BeginRead(USBBuffer, 0, 64, new AsyncCallback(ReadAsync), null);
                /*Ignore, set up to keep reading*/
            }
            catch (Exception ex)
            {
                // Other exceptions do not start a new read, so no further data is received.
                Console.WriteLine($"Exception: {ex}");
            }
        }

        // Add new data to the buffer
        private void OnDataReceived(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                _dataBuffer.Add(data[i]);
            }

            // If we have a full command (64 bytes), process it
            if (_dataBuffer.Count == 64)
            {
                checkData();
            }
        }

        /// <summary>
        /// Keeps bytes up to a 0D 0A 00 ending at index 4 or later and drops the rest. For 02 03 31
        /// 2E 30 0D 0A 00 FF, testnull becomes true at index 7 and the single FF is removed.
        /// </summary>
        public void checkData()
        {
            bool testnull = false;
            
            for (int i = 0; i < _dataBuffer.Count; i++)
            {
                if (testnull)
                {
                    _dataBuffer.RemoveAt(i);
                    i--;
                }
                else if (i > 3 && _dataBuffer[i] == 0x00 && _dataBuffer[i-1] == 0x0A && _dataBuffer[i-2] == 0x0D)
                {
                    testnull = true;
                }
            }
            receivedMessage = System.Text.Encoding.UTF8.GetString(_dataBuffer.ToArray());
            handleCommand(_dataBuffer);
            _dataBuffer.Clear();
        }

        private void handleCommand(List<byte> command)
        {
            // Example: 02 03 31 2E 30 35 0D 0A 00 loses its first two bytes, decodes to "1.05"
            // plus the terminator characters, and is cut to "1.05".
            if (command[1] == 0x03)
            {
                // These removals change _dataBuffer itself, which checkData clears right after.
                command.RemoveAt(0);
                command.RemoveAt(0);
                firmwareVersion = System.Text.Encoding.UTF8.GetString(command.ToArray());
                firmwareVersion = firmwareVersion.Substring(0, 4);
                Console.WriteLine("fwv: " + firmwareVersion);
            }
        }

        public delegate void DataReceivedHandler(byte[] data, int count);

        public void sendCommand(byte[] command)
        {
            if (deviceFound == true)
            {
                // No callback is given, so the write's completion is not observed.
                USBStream.BeginWrite(command, 0, command.Length, null, null);
            }
        }
    }
}
