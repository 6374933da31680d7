// Replacement for the ArduinoUploader library, which NuGet does not serve: only what flashArduinoDevice calls,
// written from its caller. Flashes an Arduino Micro (ATmega32U4) through its bootloader's AVR109 commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using ArduinoUploader.Hardware;

namespace ArduinoUploader.Hardware
{
    /// <summary>
    /// Only Micro is defined in this stub. The library's ArduinoModel also names other boards, such
    /// as UnoR3 and Mega2560, and its uploader picks the upload protocol by model.
    /// </summary>
    public enum ArduinoModel
    {
        Micro
    }
}

namespace ArduinoUploader
{
    public class ArduinoSketchUploaderOptions
    {
        public string FileName { get; set; }
        public string PortName { get; set; }
        public ArduinoModel ArduinoModel { get; set; }
    }

    public class ArduinoSketchUploader
    {
        private const int PageSize = 128;
        private const int BootloaderBaudRate = 57600;
        private readonly ArduinoSketchUploaderOptions options;
        private readonly TextWriter logger;
        private readonly IProgress<double> progress;

        public ArduinoSketchUploader(ArduinoSketchUploaderOptions options, TextWriter logger, IProgress<double> progress)
        {
            this.options = options;
            this.logger = logger;
            this.progress = progress;
        }

        /// <summary>
        /// options.ArduinoModel is never read here, so every upload goes through the ATmega32U4
        /// bootloader sequence whatever model is set.
        /// </summary>
        public void UploadSketch()
        {
            byte[] image = ReadHexFile(options.FileName);
            string bootloaderPort = ResetIntoBootloader(options.PortName);
            logger?.WriteLine("Writing " + image.Length + " bytes through " + bootloaderPort);
            using (var port = new SerialPort(bootloaderPort, BootloaderBaudRate) { ReadTimeout = 1000, WriteTimeout = 1000 })
            {
                port.Open();
                Command(port, new[] { (byte)'e' });
                for (int address = 0; address < image.Length; address += PageSize)
                {
                    int size = Math.Min(PageSize, image.Length - address);
                    Command(port, new[] { (byte)'A', (byte)(address / 2 >> 8), (byte)(address / 2) });
                    var block = new byte[4 + size];
                    block[0] = (byte)'B';
                    block[1] = (byte)(size >> 8);
                    block[2] = (byte)size;
                    block[3] = (byte)'F';
                    Array.Copy(image, address, block, 4, size);
                    Command(port, block);
                    progress?.Report((double)(address + size) / image.Length);
                }
                Command(port, new[] { (byte)'E' });
            }
        }

        /// <summary>Reads the data records of an Intel HEX file into a flash image (gaps 0xFF).</summary>
        private static byte[] ReadHexFile(string fileName)
        {
            var image = new List<byte>();
            foreach (string line in File.ReadAllLines(fileName).Select(l => l.Trim()).Where(l => l.StartsWith(":")))
            {
                byte[] record = Enumerable.Range(0, (line.Length - 1) / 2)
                    .Select(i => Convert.ToByte(line.Substring(1 + 2 * i, 2), 16)).ToArray();
                if (record.Length < 5 || record.Length != record[0] + 5 || (byte)record.Sum(b => b) != 0)
                {
                    throw new InvalidDataException("Bad record in " + fileName + ": " + line);
                }
                int address = record[1] << 8 | record[2];
                if (record[3] == 1)
                {
                    break;
                }
                if (record[3] == 0)
                {
                    while (image.Count < address + record[0])
                    {
                        image.Add(0xFF);
                    }
                    for (int i = 0; i < record[0]; i++)
                    {
                        image[address + i] = record[4 + i];
                    }
                }
            }
            return image.ToArray();
        }

        /// <summary>The Arduino reset: 1200 baud opened and closed; the bootloader may come up on a new port.</summary>
        private static string ResetIntoBootloader(string portName)
        {
            string[] before = SerialPort.GetPortNames();
            using (var port = new SerialPort(portName, 1200))
            {
                port.Open();
                port.Close();
            }
            for (int wait = 0; wait < 16; wait++)
            {
                Thread.Sleep(250);
                string appeared = SerialPort.GetPortNames().Except(before).FirstOrDefault();
                if (appeared != null)
                {
                    return appeared;
                }
            }
            return portName;
        }

        private static void Command(SerialPort port, byte[] command)
        {
            port.Write(command, 0, command.Length);
            int answer;
            try
            {
                answer = port.ReadByte();
            }
            catch (TimeoutException)
            {
                answer = -1;
            }
            if (answer != '\r')
            {
                throw new IOException("The bootloader on " + port.PortName + " did not answer command '" + (char)command[0] + "'");
            }
        }
    }
}
