/*
 * A draggable window hosting a VLC media control that plays an RTP stream, with helpers for window
 * state and visibility and for reading a setting from the registry. _MainWindow must be assigned
 * before this window is activated, because every activation is handed on to it.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using Vlc.DotNet.Wpf.Samples;
using System.Reflection;
using System.IO;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Media;

namespace ZaldaRen.Control
{
    /// <summary>
    /// Interaction logic for VlcPlayerWindow.xaml
    /// </summary>
    public partial class ControlPanelWindow : Window
    {
        public event EventHandler ControlPanelEvent;

        public MainWindow _MainWindow;

        public ControlPanelWindow()
        {
            this.InitializeComponent();
            myControl.MediaPlayer.VlcLibDirectoryNeeded += OnVlcControlNeedsLibDirectory;
        }

        private void OnVlcControlNeedsLibDirectory(object sender, Vlc.DotNet.Forms.VlcLibDirectoryNeededEventArgs e)
        {
            Assembly currentAssembly = Assembly.GetEntryAssembly();
            var currentDirectory = new FileInfo(currentAssembly.Location).DirectoryName;
            if (currentDirectory == null)
                return;
            // libvlc is loaded from a fixed subfolder beside the entry assembly's executable.
            e.VlcLibDirectory = new DirectoryInfo(System.IO.Path.Combine(currentDirectory, "Rincewind\\"));
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        public void VlcPlay()
        {
            // Listens for RTP on local port 24030 on any local address.
            myControl.MediaPlayer.Play("rtp://:24030");
        }

        public void VlcStop()
        {
            myControl.MediaPlayer.Stop();
        }

        public void VlcFullScreen()
        {
            this.WindowState = WindowState.Maximized;
        }

        public void VlcNormalScreen()
        {
            this.WindowState = WindowState.Normal;
        }

        public void VlcHidden()
        {
            // Only the grid is hidden, while the window itself stays open and keeps its size.
            MainGrid.Visibility = Visibility.Hidden;
        }

        public void VlcVisible()
        {
            MainGrid.Visibility = Visibility.Visible;
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            _MainWindow.Activate();
        }

        public string GetRegistring(string MiracastStr)
        {
            string str = "";
            // This path reads through the 32-bit registry view (Wow6432Node) under
            // HKEY_LOCAL_MACHINE.
            string regpath = @"SOFTWARE\Wow6432Node\BRIVERIA\AirplayMiracast";

            try
            {
                Microsoft.Win32.RegistryKey Myreg = Microsoft.Win32.Registry.LocalMachine;

                Microsoft.Win32.RegistryKey MyregKey = Myreg.OpenSubKey(regpath);

                // A missing key makes OpenSubKey return null and this line throw, which the catch
                // turns into an empty string. A missing value yields the empty default.
                str = MyregKey.GetValue(MiracastStr, "").ToString();

                Myreg.Close();
                MyregKey.Close();

                return str;
            }
            catch (System.Exception)
            {
                return str;
            }

        }
    }
}
