using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SerialPortLib;
using Microsoft.Win32;

namespace DeviceUpdater
{
    /// <summary>
    /// Two transports exist. Type 1 uses SerialPortInput and receives replies through
    /// MessageReceived. Type 2 uses SerialPort and polls with ReadExisting. The type set by
    /// openSerial or closeSerial selects the branch in every send and read method.
    /// </summary>
    public class Serial
    {
        public bool serialFound;
        public bool serialReconnected;
        public string serialPortNumber = "";
        public string serialData = "";
        public int type;
        public SerialPort serialPort1 = new SerialPort();
        private string devVid = "";
        private string devPid = "";

        public SerialPortInput serialPort = new SerialPortInput();
        public bool firstConnection = true;


        /// <summary> 
        /// Constructor
        /// </summary>
        public Serial()
        {

            // add event handler for serial port connections
            serialPort.ConnectionStatusChanged += new SerialPortInput.ConnectionStatusChangedEventHandler(
                (sender, args) =>
                {
                    // ignore the first connection, since thats the one we initialize when starting the program
                    if (firstConnection)
                    {
                        // Only the first status change is skipped. Every later one sets
                        // serialReconnected, whether connecting or disconnecting.
                        firstConnection = false;
                        return;
                    }
                    Console.WriteLine("Connected += " + args.Connected);
                    serialReconnected = true;
                });

            // add event handler for serial port messages
            serialPort.MessageReceived += new SerialPortInput.MessageReceivedEventHandler(
                (sender, args) =>
                {
                    Console.WriteLine("Received message: " + serialPortNumber + " " + BitConverter.ToString(args.Data));

                    // Each message replaces serialData, so readers see only the last chunk
                    // received, not an accumulated reply.
                    serialData = Encoding.UTF8.GetString(args.Data);
                });

        }

        /// <summary>
        /// search for serial port by vid/pid
        /// </summary>
        /// <param name="vid">vendor id</param>
        /// <param name="pid">product id</param>
        /// <returns>comPort target device is connected to</returns>
        public string lookupSerial(string vid, string pid)
        {
            // set vid and pid
            devVid = vid;
            devPid = pid;
            // "false" is the not-found value that reconnect compares against. When several ports
            // match, the last in GetPortNames order wins.
            string foundPort = "false";
            // get a list of suitable ports
            List<string> comList = ComPortNames(vid, pid);

            // if thre are at least one port, check if one of them is fitting
            if (comList.Count > 0)
            {
                // get all ports
                string[] ports = SerialPort.GetPortNames();
                foreach (string port in ports)
                {
                    if (comList.Contains(port))
                    {
                        foundPort = port;
                    }
                }
            }
            else Console.WriteLine("No COM ports found");

            return foundPort;
        }

        /// <summary>
        /// search for serial port by vid/pid, but may there are more than one target
        /// </summary>
        /// <param name="vid">vendor id</param>
        /// <param name="pid">product id</param>
        /// <returns>a list of all possible targets</returns>
        public string[] lookupSerials(string vid, string pid)
        {
            // init array as empty
            string[] foundPorts = new string[0];

            // set vid and pid
            devVid = vid;
            devPid = pid;
            // get a list of suitable ports
            List<string> comList = ComPortNames(vid, pid);

            // if thre are at least one port, check if one of them is fitting
            if (comList.Count > 0)
            {
                // get all ports
                string[] ports = SerialPort.GetPortNames();
                foreach (string port in ports)
                {
                    // if the port is in the list or target ports, temporarily save it in a list
                    if (comList.Contains(port))
                    {
                        // Results follow GetPortNames order. An empty array, never null, means no
                        // match.
                        foundPorts = foundPorts.Concat(new string[] { port }).ToArray();
                    }
                }

            }
            else Console.WriteLine("No COM ports found");

            return foundPorts;
        }

        /// <summary>
        /// start communicating to the device
        /// </summary>
        /// <param name="comPort">target port</param>
        /// <param name="myType">1 to open virtual serial port, 2 to open real serial port</param>
        public void openSerial(string comPort, int myType)
        {
            // overwrite type from class with the one specified when calling this function
            type = myType;

            // emulated serial port open
            if (type == 1)
            {
                // 115200 baud, 8 data bits, no parity, one stop bit; the type 2 branch uses the
                // same settings.
                serialPort.SetPort(comPort, 115200, StopBits.One, Parity.None, DataBits.Eight);
                serialPort.Connect();
                serialFound = true;
                serialPortNumber = comPort;
            }

            // real serial port open
            else if (type == 2)
            {
                serialPort1.PortName = comPort;
                serialPort1.BaudRate = 115200;
                serialPort1.Parity = Parity.None;
                serialPort1.StopBits = StopBits.One;
                serialPort1.DataBits = 8;
                serialPort1.Handshake = Handshake.None;
                serialPort1.RtsEnable = true;
                serialPort1.DtrEnable = true;
                // ReadTimeout applies only to blocking reads. ReadExisting returns at once with
                // whatever is buffered.
                serialPort1.ReadTimeout = 3000;
                // A write that cannot finish within 5 ms throws, which sendByte and getVersion
                // handle by closing and reopening.
                serialPort1.WriteTimeout = 5;

                try
                {
                    serialPort1.Open();
                    serialFound = true;
                    serialPortNumber = comPort;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }

            }
        }

        /// <summary>
        /// Stop serial communication on given port
        /// </summary>
        /// <param name="myType">1 to close virtual serial port, 2 to close real serial port</param>
        public async void closeSerial(int myType)
        {
            // overwrite type from class with the one specified when calling this function
            type = myType;
            if (type == 1)
            {
                try
                {
                    serialPort.Disconnect();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }

            }
            else if (type == 2)
            {
                try
                {
                    serialPort1.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }

        /// <summary>
        /// Try to reconnect to device on same serial port number
        /// </summary>
        private async void reconnect()
        {
            // print all serial ports to debug view
            string[] ports = SerialPort.GetPortNames();
            foreach (string port in ports)
            {
                Console.WriteLine(port);
            }

            // lookup serial port again
            string comPort = lookupSerial(devVid, devPid);
            Console.WriteLine(comPort);
            // if there was one found
            if (comPort != "false")
            {
                // again print all serial ports to debug view
                ports = SerialPort.GetPortNames();
                foreach (string port in ports)
                {
                    Console.WriteLine(port);
                    // check if the found port is in the list of available ports
                    if (port == comPort)
                    {
                        try
                        {
                            // we have to stop and restart serial port listening
                            // calling stop does not work, so always reopen different port 
                            openSerial(comPort, 1);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("exception: " + e);
                            // A failed open moves on to the remaining ports instead of stopping.
                            continue;
                        }
                        break;
                    }
                }
                // wait 5 seconds until checking if device is connected strill
                await Task.Delay(5000);
                // reconnect
                reconnect();
            }
            else
            {
                // wait 5 seconds until checking if device is connected strill
                await Task.Delay(5000);
                // reconnect
                reconnect();
            }
        }

        /// <summary>
        /// Send a string to specified serial connection
        /// </summary>
        /// <param name="command">The string to send</param>
        /// <returns>The data received from the device</returns>
        public async Task<string> sendString(string command)
        {
            // if serial port is found
            if (serialFound)
            {
                try
                {
                    // convert string to a byte array
                    var dataByte = UTF8Encoding.UTF8.GetBytes(command);

                    //send data, forget the previous answer
                    serialData = "";
                    sendByte(dataByte);

                    // Any reply must arrive within 100 ms. Type 1 replies land in serialData
                    // through MessageReceived, while type 2 reads whatever is buffered now.
                    await Task.Delay(100);
                    if (type == 2) serialData = serialPort1.ReadExisting();

                    Console.WriteLine("serial datat: " + serialData);
                    return serialData;
                }
                catch
                {
                    Console.WriteLine("No answer on polling, shut down device");
                    return "";

                }
            }

            return "";
        }

        public void SendData(string data)
        {
            if (serialFound)
            {
                try
                {
                    // convert string to a byte array
                    byte[] dataByte = UTF8Encoding.UTF8.GetBytes(data);

                    //send data
                    sendByte(dataByte);
                }
                catch
                {
                    Console.WriteLine("Serial Failed");
                }
            }
        }

        /// <summary>
        /// Requests the version number from the device
        /// </summary>
        /// <returns></returns>
        public async Task<string> getVersion()
        {
            // For type 1, serialData is not cleared first. If no reply arrives within the wait,
            // the previous message is returned.
            var byteToSend = new byte[] { 0x03 };
            if (type == 1)
            {
                if (serialFound)
                {
                    try
                    {
                        sendByte(byteToSend);
                        await Task.Delay(200);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }
            }
            else if (type == 2)
            {
                if (serialPort1.IsOpen)
                {
                    try
                    {
                        serialPort1.Write(byteToSend, 0, byteToSend.Length);

                        await Task.Delay(200);

                        serialData = serialPort1.ReadExisting();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);

                        // After a failed write or read, the port is closed and reopened for the
                        // next call. If reopening fails, IsOpen stays false and later sends skip
                        // this port.
                        serialPort1.Close();
                        try
                        {
                            serialPort1.Open();
                        }
                        catch (Exception reopenError)
                        {
                            Console.WriteLine(reopenError);
                        }
                    }
                }
            }
            await Task.Delay(100);
            return serialData;
        }

        /// <summary>
        /// send byte array to device
        /// Serial.sendByte(new byte[] { 0, 0, 0, 0 });
        /// </summary>
        /// <param name="data">data</param>
        public void sendByte(byte[] data)
        {
            Console.WriteLine("start ser " + type);
            if (type == 1)
            {
                if (serialFound)
                {
                    try
                    {
                            try
                            {
                                Console.WriteLine("start sending data");
                                serialPort.SendMessage(data);
                                Console.WriteLine("done sending data");
                            }
                            catch(Exception e)
                            {
                                Console.WriteLine("serial error: " + e.Message);
                            }

                    }
                    catch(Exception e)
                    {
                        Console.WriteLine("serial error2: " + e);
                    }
                }
            }
            else if (type == 2)
            {
                if (serialPort1.IsOpen)
                {
                    try
                    {
                        serialPort1.Write(data, 0, data.Length);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);

                        serialPort1.Close();
                        try
                        {
                            serialPort1.Open();
                        }
                        catch (Exception reopenError)
                        {
                            Console.WriteLine(reopenError);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Call to stop all serial connections
        /// </summary>
        public void stopSerial()
        {
            if (type == 1)
            {
                serialPort.Disconnect();
            }
            else if (type == 2)
            {
                serialPort1.Close();
            }
        }

        /// <summary>
        /// find serial port(s)
        /// </summary>
        /// <param name="VID">vendor id</param>
        /// <param name="PID">product id</param>
        /// <returns>list of targets</returns>
        private List<string> ComPortNames(string VID, string PID)
        {
            // For 04D8 and E677 the pattern is ^VID_04D8.PID_E677, matching key names like
            // VID_04D8&PID_E677, since '.' matches any one character. IgnoreCase lets ids such as
            // "E7ff" match E7FF.
            var pattern = String.Format("^VID_{0}.PID_{1}", VID, PID);
            var rx = new Regex(pattern, RegexOptions.IgnoreCase);
            List<string> comports = new List<string>();
            // Enum entries can remain for devices that are not attached now. Callers therefore
            // keep only names also returned by GetPortNames.
            RegistryKey enumKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");
            foreach (String busName in enumKey.GetSubKeyNames())
            {
                RegistryKey busKey = enumKey.OpenSubKey(busName);
                foreach (String deviceName in busKey.GetSubKeyNames())
                {
                    if (rx.Match(deviceName).Success)
                    {
                        RegistryKey deviceKey = busKey.OpenSubKey(deviceName);
                        foreach (String instanceName in deviceKey.GetSubKeyNames())
                        {
                            RegistryKey instanceKey = deviceKey.OpenSubKey(instanceName);
                            RegistryKey parametersKey = instanceKey.OpenSubKey("Device Parameters");
                            // Each matching instance is expected to have a Device Parameters key.
                            // PortName is added as read, so a missing value adds null.
                            comports.Add((string)parametersKey.GetValue("PortName"));
                        }
                    }
                }
            }
            return comports;

        }



    }
}
