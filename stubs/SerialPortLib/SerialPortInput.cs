// Replacement for the SerialPortLib library, which NuGet does not serve: only what Serial.cs calls,
// written from its callers over System.IO.Ports.SerialPort.
using System;
using System.IO.Ports;
using System.Threading;

namespace SerialPortLib
{
    public enum DataBits
    {
        Five = 5,
        Six = 6,
        Seven = 7,
        Eight = 8
    }

    public class ConnectionStatusChangedEventArgs : EventArgs
    {
        public readonly bool Connected;

        public ConnectionStatusChangedEventArgs(bool connected)
        {
            Connected = connected;
        }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public readonly byte[] Data;

        public MessageReceivedEventArgs(byte[] data)
        {
            Data = data;
        }
    }

    public class SerialPortInput
    {
        public delegate void ConnectionStatusChangedEventHandler(object sender, ConnectionStatusChangedEventArgs args);
        public delegate void MessageReceivedEventHandler(object sender, MessageReceivedEventArgs args);

        public event ConnectionStatusChangedEventHandler ConnectionStatusChanged;
        public event MessageReceivedEventHandler MessageReceived;

        private SerialPort port;

        public void SetPort(string portName, int baudRate, StopBits stopBits, Parity parity, DataBits dataBits)
        {
            port = new SerialPort(portName, baudRate, parity, (int)dataBits, stopBits) { ReadTimeout = 100 };
        }

        /// <summary>Opens the port and reads from it in the background until Disconnect; false when it can't be opened.</summary>
        public bool Connect()
        {
            try
            {
                port.Open();
            }
            catch (Exception)
            {
                return false;
            }
            var opened = port;
            new Thread(() => ReaderLoop(opened)) { IsBackground = true }.Start();
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(true));
            return true;
        }

        public void Disconnect()
        {
            if (port.IsOpen)
            {
                port.Close();
                ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(false));
            }
        }

        /// <summary>
        /// Always returns true, and a write on a closed or never-set port throws. The library's
        /// SendMessage instead returns false when it is not connected or the write fails.
        /// </summary>
        public bool SendMessage(byte[] message)
        {
            port.Write(message, 0, message.Length);
            return true;
        }

        private void ReaderLoop(SerialPort opened)
        {
            var buffer = new byte[256];
            while (opened.IsOpen)
            {
                try
                {
                    int count = opened.Read(buffer, 0, buffer.Length);
                    if (count == 0)
                    {
                        continue;
                    }
                    var data = new byte[count];
                    Array.Copy(buffer, data, count);
                    MessageReceived?.Invoke(this, new MessageReceivedEventArgs(data));
                }
                catch (TimeoutException)
                {
                }
                catch (Exception)
                {
                    // the port was closed under the read
                    return;
                }
            }
        }
    }
}
