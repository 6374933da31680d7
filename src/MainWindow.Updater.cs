/*
 * Finds attached devices by serial identifiers, gets the newest version numbers and the firmware
 * files from the configured FirmwareServer, and lets the user pick a device and port, read its
 * current version and flash it. There are two flashing paths. Most families are reset into a
 * bootloader, and a hex file is copied to the removable drive that appears. The two DDU units are
 * flashed through ArduinoUploader. The nine port arrays, versions, _newVersion and
 * _dduRecoveryMode are shared between the event handlers. Version and file loading is started but
 * not awaited, so handlers must tolerate versions being null. Recovery mode skips detection and
 * offers every serial port.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO.Ports;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;  /* allows Task.Delay insted of Thread.Sleep */
using System.Windows;
using System.Windows.Controls;
using System.Net;
using System.Runtime.CompilerServices;
using ArduinoUploader;
using ArduinoUploader.Hardware;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using SerialPortLib;

namespace DeviceUpdater
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Download target for firmware files. The flash methods build the same folder path
        /// themselves from BaseDirectory and "\\FW\\", so a rename has to be made in download(),
        /// flashPicDevice and flashArduinoDevice alike.
        /// </summary>
        private static string DefaultDir = AppDomain.CurrentDomain.BaseDirectory + "FW\\";
 

        private string _updaterVersion = "V1.01";
        /// <summary>
        /// Port names per device family, filled by detectDevices(). deviceSelect() lists a family
        /// only when its array is non-empty, and the device selection handler copies the array into
        /// the port list, so all nine must be non-null before either runs.
        /// </summary>
        private string[] ddu5;
        private string[] ddu10;
        private string[] mpx;
        private string[] rsr;
        private string[] handbrake;
        private string[] pedals;
        private string[] pushpull;
        private string[] brows;
        private string[] d911;

        /// <summary>
        /// Shape of versions.html: an object whose "version" array holds device/version pairs.
        /// Other code reads entries by position (0 DDU5, 1 DDU10, 2 Brows, 3 MPX, 4 RSR, 5 pedals,
        /// 6 handbrake, 7 push-pull, 8 button box), so the server list must keep that order and
        /// hold at least nine entries.
        /// </summary>
        public class Versions
        {
            public List<Version> version { get; set; }

            public Versions()
            {
            }
        }

        public class Version
        {
            public string device { get; set; }
            /// <summary>
            /// Parsed as a double, so a server value of 1.5 is later printed as 1.50 by the "0.00"
            /// format used for display and file names.
            /// </summary>
            public double version { get; set; }

            public Version()
            {
            }
        }

        /// <summary>
        /// Null until getNewestVersions() succeeds. While it is null the device selection handler
        /// does nothing, and a recovery flash keeps whatever _newVersion already holds.
        /// </summary>
        public Versions versions;
        /// <summary>
        /// Version text set by the device selection handler, or by startFlash_OnClick in recovery
        /// mode, and used in the firmware file name; "1.50" gives ddu5_universal.1.50.hex.
        /// </summary>
        public string _newVersion;

        /// <summary>
        /// True while the recovery view is shown. The device list then holds only the two DDU
        /// entries, the port list holds every system port, and no current version is read.
        /// </summary>
        private bool _dduRecoveryMode;


        /// <summary>
        /// getNewestVersions() and download() are async void, so the constructor goes on while
        /// their requests run. detectDevices() must come before deviceSelect(), which reads the
        /// arrays it fills.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            detectDevices();
            getNewestVersions();
            download();
            deviceSelect();
            updaterVersion.Text = _updaterVersion;
        }




        private void deviceSelect()
        {
            // Index 0 is a placeholder that startFlash_OnClick and the port handler recognise by
            // its text and refuse to act on.
            SelectedDevice.Items.Clear();
            SelectedDevice.Items.Add("Select Device");
            SelectedDevice.SelectedIndex = 0;

            if (ddu5.Length != 0)
            {
                SelectedDevice.Items.Add("GRID DDU5 Dashboard Display Unit");
            }

            if (ddu10.Length != 0)
            {
                SelectedDevice.Items.Add("Porsche 911 GT3 Cup Dashboard Display Unit");
            }

            if (mpx.Length != 0)
            {
                SelectedDevice.Items.Add("GRID MPX Sim Racing Steering Wheel");
            }

            if (rsr.Length != 0)
            {
                SelectedDevice.Items.Add("Porsche 911 RSR Sim Racing Steering Wheel");
            }

            if (brows.Length != 0)
            {
                SelectedDevice.Items.Add("GRID Brows");
            }

            if (pedals.Length != 0)
            {
                SelectedDevice.Items.Add("Pedal Set XP1 Loadcell");
            }

            if (handbrake.Length != 0)
            {
                SelectedDevice.Items.Add("Handbrake XB1 Loadcell");
            }

            if (pushpull.Length != 0)
            {
                SelectedDevice.Items.Add("Push-Pull Rally Shifter");
            }

            if (d911.Length != 0)
            {
                SelectedDevice.Items.Add("Porsche 911 GT3 Cup (991) Button Box Console");
            }

    

            // The port list is emptied here and refilled only once a device is chosen, so no port
            // from an earlier selection survives a refresh.
            SelectedComport.Items.Clear();
            textLine1.Text = " ";
            textLine2.Text = " ";
            textLine3.Text = " ";
        }





        private async void download()
        {
            try
            {
                // On every start the folder is either created or stripped of all its files, so
                // afterwards it holds only what the current content.html lists.
                if (!Directory.Exists(DefaultDir))
                {
                    Directory.CreateDirectory(DefaultDir);
                }
                else
                {
                    string[] files = Directory.GetFiles(DefaultDir);
                    foreach (string file in files)
                    {
                        File.Delete(file);
                        Console.WriteLine("Deleted file: " + file);
                    }
                    
                }

                // Proxy use is switched off, so the request goes straight to the configured
                // FirmwareServer address.
                HttpClientHandler httpClientHandler = new HttpClientHandler();
                httpClientHandler.Proxy = null;
                httpClientHandler.UseProxy = false;
                using (var client = new HttpClient(httpClientHandler))
                {
                    var url = ConfigurationManager.AppSettings["FirmwareServer"] + "content.html";
                    HttpResponseMessage response = await client.GetAsync(url);
                    var responseString = await response.Content.ReadAsStringAsync();
                    // The reply is parsed without a fixed type; its fw member must be a sequence
                    // of file names. A missing member or a non-string entry raises a runtime
                    // binder error, which the outer catch logs.
                    dynamic content = JsonConvert.DeserializeObject(responseString);
                    foreach(string s in content.fw){
                        try
                        {
                            // Each file is saved under its own name in DefaultDir. A failed file
                            // is only logged and the loop continues, so the gap appears later as a
                            // failed copy or upload.
                            using (WebClient wc = new WebClient())
                            {
                                wc.DownloadFile(ConfigurationManager.AppSettings["FirmwareServer"] + s, DefaultDir + s);
                            }
                        }
                        catch (Exception ee)
                        {

                            Console.WriteLine(ee.ToString());
                        }
                    }
                }
                
            }
            catch (Exception ee)
            {
                // Any failure here, such as an unreachable server, is only written to the console,
                // and the window still opens.
                Console.WriteLine(ee.ToString());

            }

        }




        private void detectDevices()
        {
            // Each call returns the port names matching one pair of identifier strings; all nine
            // pairs share the same first string.
            var serial = new Serial();
            ddu5 = serial.lookupSerials("04D8", "E677");
            ddu10 = serial.lookupSerials("04D8", "E761");
            mpx = serial.lookupSerials("04D8", "E762");
            rsr = serial.lookupSerials("04D8", "E7ff");
            handbrake = serial.lookupSerials("04D8", "E760");
            pedals = serial.lookupSerials("04D8", "E698");
            pushpull = serial.lookupSerials("04D8", "E75f");
            brows = serial.lookupSerials("04D8", "E690");
            d911 = serial.lookupSerials("04D8", "E693");
        }



        private async Task<string> getCurrentVersion(string device, string comPort)
        {
            // The reader is chosen by exact display text: the two DDU entries use their own
            // classes and every other family uses PICDevice. currentVersion is read once after a
            // fixed 500 ms wait. A name matching no branch returns "no Connection", which the port
            // handler shows as a version because it is not empty.
            if (device == "GRID DDU5 Dashboard Display Unit")
            {
                DDU5 ddu5 = new DDU5(comPort);
                await Task.Delay(500);
                return(ddu5.currentVersion);
            }


            if (device == "Porsche 911 GT3 Cup Dashboard Display Unit")
            {
                DDU10 ddu10 = new DDU10(comPort);
                await Task.Delay(500);
                return (ddu10.currentVersion);
            }


            if (device == "GRID Brows")
            {
                PICDevice picDevice = new PICDevice(comPort);
                await Task.Delay(500);
                return (picDevice.currentVersion);
            }


            if (device == "GRID MPX Sim Racing Steering Wheel")
            {
                PICDevice picDevice = new PICDevice(comPort);
                await Task.Delay(500);
                return (picDevice.currentVersion);
            }

            if (device == "Porsche 911 RSR Sim Racing Steering Wheel")
            {
                PICDevice picDevice = new PICDevice(comPort);
                await Task.Delay(500);
                return (picDevice.currentVersion);
            }

            if (device == "Pedal Set XP1 Loadcell")
            {
                PICDevice picDevice = new PICDevice(comPort);
                await Task.Delay(500);
                return (picDevice.currentVersion);
            }

            if (device == "Handbrake XB1 Loadcell")
            {
                PICDevice picDevice = new PICDevice(comPort);
                await Task.Delay(500);
                return (picDevice.currentVersion);
            }

            if (device == "Push-Pull Rally Shifter")
            {
                PICDevice picDevice = new PICDevice(comPort);
                await Task.Delay(500);
                return (picDevice.currentVersion);
            }

            if (device == "Porsche 911 GT3 Cup (991) Button Box Console")
            {
                PICDevice picDevice = new PICDevice(comPort);
                await Task.Delay(500);
                return (picDevice.currentVersion);
            }

            return ("no Connection");
        }



        private async void getNewestVersions()
        {
            try
            {
                HttpClientHandler httpClientHandler = new HttpClientHandler();
                httpClientHandler.Proxy = null;
                httpClientHandler.UseProxy = false;
                using (var client = new HttpClient(httpClientHandler))
                {
                    // versions is replaced only when the request and parse succeed; on failure it
                    // keeps its previous value, which at start is null.
                    var url = ConfigurationManager.AppSettings["FirmwareServer"] + "versions.html";
                    HttpResponseMessage response = await client.GetAsync(url);
                    var responseString = await response.Content.ReadAsStringAsync();
                    versions = JsonConvert.DeserializeObject<Versions>(responseString);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }



        /// <summary>
        /// Scans every entry and returns true if any entry with exactly this device name has a
        /// higher number. For example, entries DDU5 1.2 and DDU5 1.0 with current 1.1 give true.
        /// versions must already be loaded.
        /// </summary>
        private bool newerAvailable(string device, double currentVersion)
        {
            bool newer = false;
            for (int i = 0; i < versions.version.Count; i++)
            {
                Console.WriteLine(versions.version[i].version.ToString() + " " + currentVersion.ToString());
                if (versions.version[i].device == device && versions.version[i].version > currentVersion)
                {
                    newer = true;
                }
            }
            return newer;


        }






        /// <summary>
        /// Re-detects and rebuilds the device list; deviceSelect() also empties the port list and
        /// the message lines.
        /// </summary>
        public void Refresh_OnClick(object sender, RoutedEventArgs e)
        {
            detectDevices();
            deviceSelect();
        }

        public void dduRecovery_OnClick(object sender, RoutedEventArgs e)
        {
            dduRecoveryWarning.Visibility = Visibility.Visible;
            refreshButton.Visibility = Visibility.Collapsed;
            dduRecovery.Visibility = Visibility.Collapsed;
            normalMode.Visibility = Visibility.Visible;
            _dduRecoveryMode = true;
            // No placeholder is added in recovery mode. getAllComPorts() lists every port the
            // system reports, so any port can be chosen whatever is attached to it.
            SelectedDevice.Items.Clear();
            SelectedDevice.Items.Add("GRID DDU5 Dashboard Display Unit");
            SelectedDevice.Items.Add("Porsche 911 GT3 Cup Dashboard Display Unit");
            getAllComPorts();
        }



        public void normalMode_OnClick(object sender, RoutedEventArgs e)
        {
            dduRecoveryWarning.Visibility = Visibility.Collapsed;
            refreshButton.Visibility = Visibility.Visible;
            dduRecovery.Visibility = Visibility.Visible;
            normalMode.Visibility = Visibility.Collapsed;
            _dduRecoveryMode = false;
            detectDevices();
            deviceSelect();
        }


        public void startFlash_OnClick(object sender, RoutedEventArgs e)
        {
            // Both lists need a real selection, neither null nor their placeholder text.
            if ((SelectedDevice.SelectedItem != null) && (SelectedComport.SelectedItem != null) && SelectedDevice.SelectedItem.ToString() != "Select Device" && SelectedComport.SelectedItem.ToString() != "Select Comport")
            {
                textLine1.Text = "";
                textLine2.Text = "";
                textLine3.Text = "";
                textLine1.Text = "Flashing device, please wait.";
                // These tests compare the selected object with a string literal by reference. They
                // match because the items were added from identical literals, which the runtime
                // interns; an item built at run time with the same text would not match.
                if (SelectedDevice.SelectedItem == "GRID DDU5 Dashboard Display Unit")
                {
                    // The device selection handler does nothing in recovery mode, so the version
                    // is taken here from fixed positions 0 and 1 of the server list.
                    if (_dduRecoveryMode && versions != null)
                    {
                        _newVersion = versions.version[0].version.ToString("0.00").Replace(',','.');
                    }
                    flashArduinoDevice("ddu5", SelectedComport.SelectedItem.ToString(), _newVersion);
                }

                if (SelectedDevice.SelectedItem == "Porsche 911 GT3 Cup Dashboard Display Unit")
                {
                    if (_dduRecoveryMode && versions != null)
                    {
                        _newVersion = versions.version[1].version.ToString("0.00").Replace(',', '.');
                    }
                    flashArduinoDevice("ddu10", SelectedComport.SelectedItem.ToString(), _newVersion);
                }

                if (SelectedDevice.SelectedItem == "GRID Brows")
                {
                    // The first argument is the file name stem; with _newVersion "1.50" the copied
                    // file is Grid_brows.X.production.1.50.hex.
                    flashPicDevice("Grid_brows.X.production", SelectedComport.SelectedItem.ToString(), _newVersion);
                }

                if (SelectedDevice.SelectedItem == "GRID MPX Sim Racing Steering Wheel")
                {
                    flashPicDevice("GBS_MPX.X.production", SelectedComport.SelectedItem.ToString(), _newVersion);
                }
      

                if (SelectedDevice.SelectedItem == "Porsche 911 RSR Sim Racing Steering Wheel")
                {
                    flashPicDevice("GBS_P911.X.production", SelectedComport.SelectedItem.ToString(), _newVersion);
                }

                if (SelectedDevice.SelectedItem == "Pedal Set XP1 Loadcell")
                {
                    flashPicDevice("Alnonor_Pedals.X.production", SelectedComport.SelectedItem.ToString(), _newVersion);
                }

                if (SelectedDevice.SelectedItem == "Handbrake XB1 Loadcell")
                {
                    flashPicDevice("Alnonor_Handbrake.X.production", SelectedComport.SelectedItem.ToString(), _newVersion);
                }

                if (SelectedDevice.SelectedItem == "Push-Pull Rally Shifter")
                {
                    flashPicDevice("pushPull.X.production", SelectedComport.SelectedItem.ToString(), _newVersion);
                }

                if (SelectedDevice.SelectedItem == "Porsche 911 GT3 Cup (991) Button Box Console")
                {
                    flashPicDevice("Grid_D911_buttonbox.X.production", SelectedComport.SelectedItem.ToString(), _newVersion);
                }
            }
        }

        private void SelectedDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Does nothing while in recovery mode or until versions has loaded, which also leaves
            // _newVersion unchanged.
            if (!_dduRecoveryMode && versions != null)
            {
                SelectedComport.Items.Clear();
                SelectedComport.Items.Add("Select Comport");
                SelectedComport.SelectedIndex = 0;
                if (SelectedDevice.SelectedItem == "GRID DDU5 Dashboard Display Unit")
                {
                    for (int i = 0; i < ddu5.Length; i++)
                    {
                        SelectedComport.Items.Add(ddu5[i]);
                    }

                    // ToString("0.00") follows the current culture, so on a comma-decimal system
                    // 1.5 becomes "1,50", and the Replace turns it into "1.50". The same text
                    // feeds both the message and the file name.
                    textLine1.Text = "Newest available firmware version: " + versions.version[0].version.ToString("0.00").Replace(',','.');
                    _newVersion = versions.version[0].version.ToString("0.00").Replace(',','.');
                }
                else if (SelectedDevice.SelectedItem == "Porsche 911 GT3 Cup Dashboard Display Unit")
                {
                    for (int i = 0; i < ddu10.Length; i++)
                    {
                        SelectedComport.Items.Add(ddu10[i]);
                    }

                    textLine1.Text = "Newest available firmware version: " + versions.version[1].version.ToString("0.00").Replace(',', '.');
                    _newVersion = versions.version[1].version.ToString("0.00").Replace(',', '.');
                }
                else if (SelectedDevice.SelectedItem == "GRID Brows")
                {
                    for (int i = 0; i < brows.Length; i++)
                    {
                        SelectedComport.Items.Add(brows[i]);
                    }

                    textLine1.Text = "Newest available firmware version: " + versions.version[2].version.ToString("0.00").Replace(',', '.');
                    _newVersion = versions.version[2].version.ToString("0.00").Replace(',', '.');
                }

                else if (SelectedDevice.SelectedItem == "GRID MPX Sim Racing Steering Wheel")
                {
                    for (int i = 0; i < mpx.Length; i++)
                    {
                        SelectedComport.Items.Add(mpx[i]);
                    }

                    textLine1.Text = "Newest available firmware version: " + versions.version[3].version.ToString("0.00").Replace(',', '.');
                    _newVersion = versions.version[3].version.ToString("0.00").Replace(',', '.');
                }


                else if (SelectedDevice.SelectedItem == "Porsche 911 RSR Sim Racing Steering Wheel")
                {
                    for (int i = 0; i < rsr.Length; i++)
                    {
                        SelectedComport.Items.Add(rsr[i]);
                    }

                    textLine1.Text = "Newest available firmware version: " + versions.version[4].version.ToString("0.00").Replace(',', '.');
                    _newVersion = versions.version[4].version.ToString("0.00").Replace(',', '.');
                }

                else if (SelectedDevice.SelectedItem == "Pedal Set XP1 Loadcell")
                {
                    for (int i = 0; i < pedals.Length; i++)
                    {
                        SelectedComport.Items.Add(pedals[i]);
                    }

                    textLine1.Text = "Newest available firmware version: " + versions.version[5].version.ToString("0.00").Replace(',', '.');
                    _newVersion = versions.version[5].version.ToString("0.00").Replace(',', '.');
                }

                else if (SelectedDevice.SelectedItem == "Handbrake XB1 Loadcell")
                {
                    for (int i = 0; i < handbrake.Length; i++)
                    {
                        SelectedComport.Items.Add(handbrake[i]);
                    }

                    textLine1.Text = "Newest available firmware version: " + versions.version[6].version.ToString("0.00").Replace(',', '.');
                    _newVersion = versions.version[6].version.ToString("0.00").Replace(',', '.');
                }

                else if (SelectedDevice.SelectedItem == "Push-Pull Rally Shifter")
                {
                    for (int i = 0; i < pushpull.Length; i++)
                    {
                        SelectedComport.Items.Add(pushpull[i]);
                    }

                    textLine1.Text = "Newest available firmware version: " + versions.version[7].version.ToString("0.00").Replace(',', '.');
                    _newVersion = versions.version[7].version.ToString("0.00").Replace(',', '.');
                }
                else if (SelectedDevice.SelectedItem == "Porsche 911 GT3 Cup (991) Button Box Console")
                {
                    for (int i = 0; i < d911.Length; i++)
                    {
                        SelectedComport.Items.Add(d911[i]);
                    }

                    textLine1.Text = "Newest available firmware version: " + versions.version[8].version.ToString("0.00").Replace(',', '.');
                    _newVersion = versions.version[8].version.ToString("0.00").Replace(',', '.');
                }

                textLine2.Text = "";
                textLine3.Text = "";
                // The flash button stays hidden until the port handler has read a current version
                // for the new selection.
                flashButton.Visibility = Visibility.Collapsed;
            }
        }

        private void getAllComPorts()
        {
            // Lists every port name the system reports, without a placeholder and without choosing
            // one.
            string[] allPorts = SerialPort.GetPortNames();
            SelectedComport.Items.Clear();
            foreach (string allPort in allPorts)
            {
                SelectedComport.Items.Add(allPort);
            }
        }

        private async void SelectedComPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_dduRecoveryMode)
            {
                if ((SelectedDevice.SelectedItem != null) && (SelectedComport.SelectedItem != null) && SelectedDevice.SelectedItem.ToString() != "Select Device" && SelectedComport.SelectedItem.ToString() != "Select Comport")
                {
                    // The await lets the UI run during the 500 ms read, so the port selection can
                    // change in the meantime; that is why its text is checked again afterwards.
                    string currentV = await getCurrentVersion(SelectedDevice.SelectedItem.ToString(), SelectedComport.SelectedItem.ToString());
                    if (SelectedComport.SelectedItem.ToString() != "Select Comport")
                    {
                        // A null or empty result is taken to mean the port could not be opened.
                        if (currentV == null || currentV == "")
                        {
                            textLine2.Text = "Opening Comport failed";
                            textLine3.Text = "Please close all programs using this device";
                        }
                        else
                        {
                            textLine2.Text = "Current firmware version: " + currentV;
                            textLine3.Text = "";

                            flashButton.Visibility = Visibility.Visible;
                        }
                    }
                }
                else
                {
                    // With no real selection, the first two message lines are cleared and flashing
                    // is disabled.
                    textLine1.Text = "";
                    textLine2.Text = "";


                    flashButton.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Recovery mode reads no version; choosing any real port shows the warning and
                // enables flashing.
                if (SelectedComport.SelectedItem != null && SelectedComport.SelectedItem.ToString() != "Select Comport")
                {
                    textLine1.Text =
                        "Only press flash if you are 100% sure you selected the correct COM Port.";
                    textLine2.Text = "If not you are risking flashing the wrong device.";
                    textLine3.Text = "Use this at your own risk.";
                    flashButton.Visibility = Visibility.Visible;
                }
                else
                {
                    flashButton.Visibility = Visibility.Collapsed;
                }
            }
        }


        private async void flashPicDevice(string device, string deviceToFlash, string version)
        {
            textLine1.Text = "";
            textLine2.Text = "";
            textLine1.Text = "Flashing device, please wait.";
            textLine2.Text = "A new flashdrive will open and close automatically";
            textLine3.Text = "Waiting for flash drive to open....";
            // The device is reset into its bootloader, after which the code waits for a removable
            // drive labelled AlnoNor.
            PICDevice pic = new PICDevice(deviceToFlash);
            await pic.resetInBootLoader();
            bool flashDriveFound = false;
            string flashDriveName = "";
            await Task.Delay(100);
            // Polls every 100 ms until a ready removable drive with that label appears. There is
            // no time limit, so the method waits here as long as the drive is absent. An
            // IOException from a drive that cannot be read yet is logged, and polling continues.
            while (!flashDriveFound)
            {
                try
                {
                    foreach (DriveInfo drive in DriveInfo.GetDrives())
                    {
                        if (drive.DriveType == DriveType.Removable)
                        {
                            if (drive.IsReady == true && drive.VolumeLabel == "AlnoNor")
                            {
                                flashDriveFound = true;
                                flashDriveName = drive.Name;
                                break;
                            }
                        }
                    }
                }
                catch (IOException e)
                {
                    Console.WriteLine("IOException can not crash: " + e.Message);
                }
                await Task.Delay(100);
            }

            if (flashDriveName != "")
            {
                await Task.Delay(100);
                // The file name is stem, dot, version, dot, hex, and Copy overwrites an existing
                // file of that name on the drive.
                string source = AppDomain.CurrentDomain.BaseDirectory + "\\FW\\" + device + "." + version + ".hex";
                string target = flashDriveName + device + "." + version + ".hex";
                textLine3.Text = "Start copying firmware file.";
                Console.WriteLine("start copy");
                try
                {
                    System.IO.File.Copy(source, target, true);
                }
                catch (Exception e)
                {
                    // a firmware file that failed to download: the drive stays, so this ends as a failed flash
                    Console.WriteLine("copy error: " + e.Message);
                }
            }

            // After 2 s the drives are scanned again. The drive still being present is read as a
            // failed flash, and its absence as success.
            await Task.Delay(2000);
            flashDriveFound = false;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Removable)
                {
                    if (drive.IsReady == true && drive.VolumeLabel == "AlnoNor")
                    {
                        flashDriveFound = true;
                        flashDriveName = drive.Name;
                    }
                }
            }

            if (flashDriveFound == true)
            {
                textLine1.Text = "Flash went wrong, please reset device and try again";
                textLine2.Text = "";
                textLine3.Text = "";
            }
            else
            {
                textLine1.Text = "Flashing done";
                textLine2.Text = "";
                textLine3.Text = "";
            }
        }


        private async void flashArduinoDevice(string device, string deviceToFlash, string version)
        {
            textLine1.Text = "";
            textLine2.Text = "";
            textLine1.Text = "Flashing device, please wait.";
            textLine2.Text = "Do not close this program and do not turn off or disconnect your device";

            await Task.Delay(100);
            try
            {
                textLine1.Text = "Flashing device, please wait.";

                var options = new ArduinoSketchUploaderOptions();
                // Expects stem_universal.version.hex, for example ddu5_universal.1.50.hex, and
                // uploads it to the selected port as an Arduino Micro.
                options.FileName = AppDomain.CurrentDomain.BaseDirectory + "\\FW\\" + device + "_universal." + version + ".hex";
                options.PortName = deviceToFlash;
                options.ArduinoModel = ArduinoModel.Micro;
                var uploader = new ArduinoSketchUploader(options, null, null);
                uploader.UploadSketch();

                textLine1.Text = "Flashing done.";
                textLine2.Text = "";
            }
            catch (Exception e)
            {
                // Any upload error, including a missing hex file, replaces the first message line
                // with the exception text.
                textLine1.Text = e.Message;
                Console.WriteLine("DDU flash error: " + e.Message);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // User pressed the X so let's try quit
            Console.WriteLine("CLOSING");
            // Exit ends the process at once, which also stops any download or flash still running.
            Environment.Exit(0);
        }
    }
}
