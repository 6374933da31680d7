using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;  /* allows Task.Delay insted of Thread.Sleep */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ArduinoUploader;
using ArduinoUploader.Hardware;
using System.Runtime.CompilerServices;

namespace DeviceUpdater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
    }
}
