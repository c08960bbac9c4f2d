/*
 * Drives a small control window that switches two screen receivers, Miracast and AirPlay, on and
 * off, chooses default or full-screen playback for each, and keeps their receiver names. Settings
 * are strings in one registry key: the constructor loads them into fields, and each Set...Style
 * method restyles its buttons from a field and writes that field back, so setting a field and then
 * calling its style method is how a change is saved. OnLoaded applies the stored state, starts a
 * helper process if it is not running, and checks platform support before Miracast is offered.
 * Other processes exchange registered window messages with this window: SendMessage carries
 * screen-mode requests out, and OnCustomWinProc takes screen-mode and player-visibility notices
 * in.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;
using System.IO;
using ZaldaRen.Control;


namespace Airplay_Miracast
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Mirrors the Win32 COPYDATASTRUCT layout so it can be passed by reference to SendMessage;
        /// every send in this window fills it with zeros, and the request itself travels in wParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct COPYDATASTRUCT
        {
            public uint dwData;
            public int cbData;
            public IntPtr lpData;
        }


        /// <summary>
        /// Every setting read or written by this window lives under this one registry key;
        /// HKEY_LOCAL_MACHINE writes need enough rights to succeed.
        /// </summary>
        const string userRoot = "HKEY_LOCAL_MACHINE\\SOFTWARE\\BRIVERIA\\HyStream";
        /// <summary>
        /// The Miracast name is overwritten with the machine name on every start by
        /// LoadRegisterValue, whatever the registry held before.
        /// </summary>
        string m_strMiraName = "";
        string m_strAirName = "";
        bool m_bMiraOn = false;
        bool m_bAirOn = false;
        bool m_bMiraFullScreen = false;
        bool m_bAirFullScreen = false;
        bool m_bMiraPlayerShow = false;
        bool m_bAirPlayerShow = false;
        /// <summary>
        /// Stays false until DoCheckMiracast reads a finished result with every check passing;
        /// Btn_Mira_On_Click refuses to switch on while it is false.
        /// </summary>
        bool m_bEligibleMiracast = false;
        /// <summary>
        /// Frame number of the loading animation, kept in the range 1 to 40 by
        /// dispatcherTimer_Tick.
        /// </summary>
        int m_nLoadingIndex = 1;
        /// <summary>
        /// Path of the result file read by IniReadValue; empty until DoCheckMiracast sets it, so
        /// IniReadValue must not run before that.
        /// </summary>
        string m_IniPath = "";

        /// <summary>
        /// Message IDs filled in by the constructor; the same string gives the same ID in every
        /// process that registers it, which is how the player processes and this window agree on
        /// meanings.
        /// </summary>
        uint MSG_MAINCONTROLMIN;
        uint MSG_MAINCONTROLAIRSCREEN;
        uint MSG_MAINCONTROLMIRASCREEN;
        uint MSG_MAINCONTROLAIRSHOW;
        uint MSG_MAINCONTROLAIRCLOSE;
        uint MSG_MAINCONTROLMIRASHOW;
        uint MSG_MAINCONTROLMIRACLOSE;

        /// <summary>
        /// Built in the constructor and only started or stopped by ShowLoading, so ShowLoading must
        /// not run before the constructor has finished.
        /// </summary>
        public System.Windows.Threading.DispatcherTimer dispatcherLoadingTimer = null;
        
        [DllImport("user32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        static extern uint RegisterWindowMessage(string lpString);

        [DllImportAttribute("user32.dll", EntryPoint = "SendMessage")]
        public static extern long SendMessage(IntPtr hWnd, uint Msg, uint wParam, ref COPYDATASTRUCT lParam);

        [DllImportAttribute("user32.dll")]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Exported check from a DLL beside the executable; CheckPlatform tests that the file
        /// exists first, because calling into a missing DLL throws DllNotFoundException.
        /// </summary>
        [DllImportAttribute("IsSupported.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsSupported();

        public MainWindow()
        {
            InitializeComponent();

            // The language tables are loaded first because AddComponentTooltip and
            // SetComponentString, later in this constructor, translate through them.
            Vlc.DotNet.Wpf.Samples.Multi_Language.IniInitial();

            MatrixAdminController.Regist registAdmin = new MatrixAdminController.Regist();
            // Hooks OnCustomWinProc up to receive window messages sent to this control from other
            // processes.
            registAdmin.RegistFormMessage(OnCustomWinProc, "AirplayMainControl", "AirplayMainControl");

            MSG_MAINCONTROLMIN = RegisterWindowMessage("MinMainCtl");
            MSG_MAINCONTROLAIRSCREEN = RegisterWindowMessage("AirScreenChange");
            MSG_MAINCONTROLMIRASCREEN = RegisterWindowMessage("MiraScreenChange");
            MSG_MAINCONTROLAIRSHOW = RegisterWindowMessage("AirPlayerShow");
            MSG_MAINCONTROLAIRCLOSE = RegisterWindowMessage("AirPlayerClose");
            MSG_MAINCONTROLMIRASHOW = RegisterWindowMessage("MiraPlayerShow");
            MSG_MAINCONTROLMIRACLOSE = RegisterWindowMessage("MiraPlayerClose");

            // Loads the registry state into fields before OnLoaded applies it to the buttons.
            LoadRegisterValue();
            AddComponentTooltip();

            dispatcherLoadingTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherLoadingTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // 24 ms per frame; with 40 frames one loop of the animation takes about 0.96 seconds.
            dispatcherLoadingTimer.Interval = new TimeSpan(0, 0, 0, 0, 24);

            SetComponentString();
        }

        /// <summary>
        /// Runs the checker program beside the executable and turns its result.ini into
        /// m_bEligibleMiracast. WaitForExit and the Sleep calls hold the calling thread, which is
        /// the UI thread when OnLoaded calls this, for the checker's run time plus up to about 8
        /// seconds.
        /// </summary>
        private void DoCheckMiracast()
        {
            string strBasePath = AppDomain.CurrentDomain.BaseDirectory;
            string strCheckFile = strBasePath + "AsMiraCheck.exe";
            string strResult = strBasePath + "result.ini";
            // IniReadValue reads from m_IniPath, so the path is set before any read below.
            m_IniPath = strResult;

            if (File.Exists(strCheckFile) == true)
            {

                // Delete Result.ini at every time
                if (File.Exists(strResult) == true)
                {
                    // A file left by an earlier run would otherwise be read as this run's answer.
                    File.Delete(strResult);
                }

                Process testMira = Process.Start(strCheckFile);
                // 等待當前程序完成
                testMira.WaitForExit();
                testMira.Dispose();

                // 在等待8秒內讀取check的結果
                for (int i=0;i<8;i++)
                {
                    if (File.Exists(strResult) == true)
                    {
                        // Finish must be "1" before the three results count; any other value, or a
                        // missing key read as "", means not finished yet.
                        string strFinish = IniReadValue("MAIN", "Finish");
                        string strOS = IniReadValue("OS", "Result");
                        string strNDIS = IniReadValue("NDIS", "Result");
                        string strWDDM = IniReadValue("WDDM", "Result");

                        if (strFinish.Equals("1") )
                        {
                            // All three checks must equal "1". For example Finish=1, OS=1, NDIS=0,
                            // WDDM=1 gives false; all four at 1 gives true.
                            if (strOS.Equals("1") == false ||
                                strNDIS.Equals("1") == false ||
                                strWDDM.Equals("1") == false)
                            {
                                m_bEligibleMiracast = false;
                            }
                            else
                            {
                                m_bEligibleMiracast = true;
                            }
                        }
                        else
                        {
                            Thread.Sleep(1000);
                        }
                    }
                    else
                    {
                        // Polls once a second for at most 8 tries; if the file never appears or
                        // Finish never becomes "1", m_bEligibleMiracast keeps the value it had,
                        // false on the first call.
                        Thread.Sleep(1000);
                    }
                }

            }
            else
            {
                // Without the checker program Miracast is always treated as ineligible.
                m_bEligibleMiracast = false;
            }
        }


        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Returns the value of Key in Section of the file at m_IniPath, or "" when the key or file
        /// is missing; values longer than the 255-character buffer come back cut short.
        /// </summary>
        private string IniReadValue(string Section, string Key)
        {
            StringBuilder temp = new StringBuilder(255);
            GetPrivateProfileString(Section, Key, "", temp, 255, m_IniPath);
            return temp.ToString();
        }

        // 如果Miracast 不支援,將UI改為只有Airplay的UI
        private void ChangeUI2OnlyAirplay()
        {
            // Moves the AirPlay grid into the Miracast grid's slot, 12 units lower, with the same
            // height, then hides the Miracast grid and shrinks the window to 222 so only one panel
            // shows.
            Thickness temp = new Thickness();
            temp = gridMira.Margin;
            temp.Top += 12;

            gridAir.Margin = temp;
            gridAir.Height = gridMira.Height;
            gridMira.Visibility = Visibility.Hidden;
            Height = 222;

            ImageBrush brush = new ImageBrush();

            Image imgOnlyAirplay = new Image();
            string path = string.Format("pack://application:,,,/CallaRen;component/Images/bg_airplay.png");
            imgOnlyAirplay.Source = new BitmapImage(new Uri(path));
            brush.ImageSource = imgOnlyAirplay.Source;
            // Swaps the panel background for an AirPlay-only image that fits the shorter layout.
            ControlPanel.Background = brush;
        }

        /// <summary>
        /// Sets the visible label texts through the translation tables loaded in the constructor.
        /// </summary>
        private void SetComponentString()
        {
            lbAndroidDevice.Content = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("Android Device");
            lbiOSDevice.Content = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("iOS Device");
            lbAndroidRecvName.Content = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("Receiver name:");
            lbiOSRecvName.Content = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("Receiver name:");
            lbAndroidScreenSize.Content = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("Screen size:");
            lbiOSScreenSize.Content = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("Screen size:");
        }

        /// <summary>
        /// Shows frame loading0001.png to loading0040.png in turn; the index is zero-padded to four
        /// digits by the format string. At index 40 it shows loading0040.png, moves to 41, and the
        /// check sends it back to 1.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            string strImg = string.Format("loading{0:0000}.png", m_nLoadingIndex);
            
            var uriSource = new Uri("/CallaRen;component/Images/Load_Small/" + strImg, UriKind.Relative);
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uriSource;
            image.EndInit();
            imgLoading.Source = image;
            m_nLoadingIndex++;

            if (40 < m_nLoadingIndex)
            {
                m_nLoadingIndex = 1;
            }
        }

        /// <summary>
        /// Shows the mask and animation and runs the frame timer, or hides both and stops the
        /// timer; stopping keeps the current frame index, so the next show resumes from it.
        /// </summary>
        private void ShowLoading(bool bShow)
        {
            if (bShow == true)
            {
                imgLoadingMask.Visibility = Visibility.Visible;
                imgLoading.Visibility = Visibility.Visible;

                dispatcherLoadingTimer.Start();
            }
            else
            {
                imgLoadingMask.Visibility = Visibility.Hidden;
                imgLoading.Visibility = Visibility.Hidden;
                dispatcherLoadingTimer.Stop();
            }
        }

        private void AddComponentTooltip()
        {
            Btn_Min.ToolTip = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("Minimize");
            Btn_Close.ToolTip = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("Close");

            Btn_Mira_DefaultScreen.ToolTip = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("Default Size");
            Btn_Mira_FullScreen.ToolTip = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("Full Screen");
            Btn_Mira_On.ToolTip = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("ON");
            Btn_Mira_Off.ToolTip = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("OFF");
            Btn_Air_DefaultScreen.ToolTip = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("Default Size");
            Btn_Air_FullScreen.ToolTip = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("Full Screen");
            Btn_Air_On.ToolTip = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("ON");
            Btn_Air_Off.ToolTip = Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("OFF");
        }

        /// <summary>
        /// Reads each setting from the registry and writes a default back when it is empty, so
        /// after the first run each value used here exists. Power values count as on only for "on"
        /// and full screen only for "true"; any other text reads as off or false.
        /// </summary>
        private void LoadRegisterValue()
        {
            // MiracastPower
            string strMiracastPower = (string)Registry.GetValue(userRoot, "MiracastPower", "");
            // A missing or empty value is saved as "off", so both features start off on a fresh
            // install.
            if (string.IsNullOrEmpty(strMiracastPower))
            {
                strMiracastPower = "off";
                Registry.SetValue(userRoot, "MiracastPower", "off");
            }
            if (strMiracastPower.Equals("on"))
            {
                m_bMiraOn = true;
            }
            else
            {
                m_bMiraOn = false;
            }

            // AirplayPower
            string strAirplayPower = (string)Registry.GetValue(userRoot, "AirplayPower", "");
            if (strAirplayPower.Equals(""))
            {
                strAirplayPower = "off";
                Registry.SetValue(userRoot, "AirplayPower", "off");
            }
            if (strAirplayPower.Equals("on"))
            {
                m_bAirOn = true;
            }
            else
            {
                m_bAirOn = false;
            }

            // Miracast name.
            m_strMiraName = Environment.MachineName;
            // The Miracast name is always reset to the machine name here, unlike the AirPlay name,
            // which keeps any saved value.
            Registry.SetValue(userRoot, "MiracastName", m_strMiraName);


            // Airplay name.
            m_strAirName = (string)Registry.GetValue(userRoot, "AirplayName", "");
            // Only an empty saved AirPlay name falls back to the machine name.
            if (m_strAirName.Equals(""))
            {
                m_strAirName = Environment.MachineName;
                Registry.SetValue(userRoot, "AirplayName", m_strMiraName);
            }

            // Miracast Fullscreen.
            string strMiracastFullScreen = (string)Registry.GetValue(userRoot, "MiracastFullScreen", "");
            if (strMiracastFullScreen.Equals(""))
            {
                strMiracastFullScreen = "false";
                Registry.SetValue(userRoot, "MiracastFullScreen", "false");
            }
            if (strMiracastFullScreen.Equals("true"))
            {
                m_bMiraFullScreen = true;
            }
            else
            {
                m_bMiraFullScreen = false;
            }

            // Airplay Fullscreen.
            string strAirplayFullScreen = (string)Registry.GetValue(userRoot, "AirplayFullScreen", "");
            if (strAirplayFullScreen.Equals(""))
            {
                strAirplayFullScreen = "false";
                Registry.SetValue(userRoot, "AirplayFullScreen", "false");
            }
            if (strAirplayFullScreen.Equals("true"))
            {
                m_bAirFullScreen = true;
            }
            else
            {
                m_bAirFullScreen = false;
            }

        }

        /// <summary>
        /// Starts a window drag only when the press lands in the band from 10 to 367 across and 10
        /// to 42 down. A press at (200, 30) drags the window; one at (200, 50) does not.
        /// </summary>
        private void OnMouseLButtonDown(object sender, MouseButtonEventArgs e)
        {
            Window window = sender as Window;
            Point pt = e.GetPosition(window);

            if (10 <= pt.X && pt.X <= 367 && 10 <= pt.Y && pt.Y <= 42)
            {
                DragMove();
            }
        }

        private void BtnMin_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes the whole application, not just this window.
            App.Current.Shutdown();
        }

        /// <summary>
        /// Restyles the on/off pair, mask, icons and label colour from m_bMiraOn and saves "on" or
        /// "off" to the registry; callers change m_bMiraOn first, then call this.
        /// </summary>
        private void SetMiracastPowerStyle()
        {
            if (m_bMiraOn == true)
            {
                Btn_Mira_On.Style = ((Style)ControlPanel.Resources["OnBtnSytlePress"]);
                Btn_Mira_Off.Style = ((Style)ControlPanel.Resources["OffBtnSytle"]);
                Registry.SetValue(userRoot, "MiracastPower", "on");
                imgMiracastMask.Visibility = Visibility.Hidden;
                Miracast_main_icon.Visibility = Visibility.Visible;
                Miracast_main_icon_un.Visibility = Visibility.Hidden;
                lbAndroidDevice.Foreground = new SolidColorBrush(Color.FromArgb(255, 112, 226, 255));
            }
            else
            {
                Btn_Mira_On.Style = ((Style)ControlPanel.Resources["OnBtnSytle"]);
                Btn_Mira_Off.Style = ((Style)ControlPanel.Resources["OffBtnSytlePress"]);
                Registry.SetValue(userRoot, "MiracastPower", "off");
                imgMiracastMask.Visibility = Visibility.Visible;
                Miracast_main_icon.Visibility = Visibility.Hidden;
                Miracast_main_icon_un.Visibility = Visibility.Visible;
                lbAndroidDevice.Foreground = new SolidColorBrush(Color.FromArgb(255, 0x60, 0x60, 0x60));
            }
        }

        /// <summary>
        /// Same as SetMiracastPowerStyle for AirPlay: the field picks the look, and the registry
        /// gets the matching value.
        /// </summary>
        private void SetAirplayPowerStyle()
        {
            if (m_bAirOn == true)
            {
                Btn_Air_On.Style = ((Style)ControlPanel.Resources["OnBtnSytlePress"]);
                Btn_Air_Off.Style = ((Style)ControlPanel.Resources["OffBtnSytle"]);
                Registry.SetValue(userRoot, "AirplayPower", "on");
                imgAirplayMask.Visibility = Visibility.Hidden;
                Airplay_main_icon.Visibility = Visibility.Visible;
                Airplay_main_icon_un.Visibility = Visibility.Hidden;
                lbiOSDevice.Foreground = new SolidColorBrush(Color.FromArgb(255, 112, 226, 255));
            }
            else
            {
                Btn_Air_On.Style = ((Style)ControlPanel.Resources["OnBtnSytle"]);
                Btn_Air_Off.Style = ((Style)ControlPanel.Resources["OffBtnSytlePress"]);
                Registry.SetValue(userRoot, "AirplayPower", "off");
                imgAirplayMask.Visibility = Visibility.Visible;
                Airplay_main_icon.Visibility = Visibility.Hidden;
                Airplay_main_icon_un.Visibility = Visibility.Visible;
                lbiOSDevice.Foreground = new SolidColorBrush(Color.FromArgb(255, 0x60, 0x60, 0x60));
            }
        }

        /// <summary>
        /// Marks which of the two size buttons is pressed from m_bMiraFullScreen and saves "true"
        /// or "false".
        /// </summary>
        private void SetMiraScreenStyle()
        {
            if (m_bMiraFullScreen == false)
            {
                Btn_Mira_DefaultScreen.Style = ((Style)ControlPanel.Resources["DefaultScreenBtnSytlePress"]);
                Btn_Mira_FullScreen.Style = ((Style)ControlPanel.Resources["FullScreenBtnSytle"]);
                Registry.SetValue(userRoot, "MiracastFullScreen", "false");
            }
            else
            {
                Btn_Mira_DefaultScreen.Style = ((Style)ControlPanel.Resources["DefaultScreenBtnSytle"]);
                Btn_Mira_FullScreen.Style = ((Style)ControlPanel.Resources["FullScreenBtnSytlePress"]);
                Registry.SetValue(userRoot, "MiracastFullScreen", "true");
            }
        }

        /// <summary>
        /// AirPlay counterpart of SetMiraScreenStyle, driven by m_bAirFullScreen.
        /// </summary>
        private void SetAirScreenStyle()
        {
            if (m_bAirFullScreen == false)
            {
                Btn_Air_DefaultScreen.Style = ((Style)ControlPanel.Resources["DefaultScreenBtnSytlePress"]);
                Btn_Air_FullScreen.Style = ((Style)ControlPanel.Resources["FullScreenBtnSytle"]);
                Registry.SetValue(userRoot, "AirplayFullScreen", "false");
            }
            else
            {
                Btn_Air_DefaultScreen.Style = ((Style)ControlPanel.Resources["DefaultScreenBtnSytle"]);
                Btn_Air_FullScreen.Style = ((Style)ControlPanel.Resources["FullScreenBtnSytlePress"]);
                Registry.SetValue(userRoot, "AirplayFullScreen", "true");
            }
        }

        /// <summary>
        /// Does nothing when Miracast is already on; when the platform check failed it only shows a
        /// message.
        /// </summary>
        private async void Btn_Mira_On_Click(object sender, RoutedEventArgs e)
        {
            if (m_bMiraOn == false)
            {
                if (m_bEligibleMiracast == true)
                {
                    // The flag is set before the style call because SetMiracastPowerStyle reads it
                    // to choose the look and the saved value.
                    m_bMiraOn = true;
                    // Both buttons stay disabled while the spinner runs, so a second click cannot
                    // start another switch in those 8 seconds.
                    Btn_Mira_On.IsEnabled = false;
                    Btn_Mira_Off.IsEnabled = false;
                    SetMiracastPowerStyle();
                    ShowLoading(true);

                    // 等待8秒後，再enable button
                    await Task.Delay(8000);

                    // Runs after the delay on the UI thread, as the await resumes in the WPF
                    // dispatcher context.
                    ShowLoading(false);
                    Btn_Mira_On.IsEnabled = true;
                    Btn_Mira_Off.IsEnabled = true;
                }
                else
                {
                    PopupWindow pop = new PopupWindow();
                    pop.SetPopupMsg(Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("Your operating system does not support the function."));
                    pop.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Mirror of Btn_Mira_On_Click with no eligibility check; OnLoaded also calls it with null
        /// arguments to force Miracast off.
        /// </summary>
        private async void Btn_Mira_Off_Click(object sender, RoutedEventArgs e)
        {
            if (m_bMiraOn == true)
            {
                m_bMiraOn = false;
                Btn_Mira_On.IsEnabled = false;
                Btn_Mira_Off.IsEnabled = false;
                SetMiracastPowerStyle();
                ShowLoading(true);

                // 等待8秒後，再enable button
                await Task.Delay(8000);

                ShowLoading(false);
                Btn_Mira_On.IsEnabled = true;
                Btn_Mira_Off.IsEnabled = true;
            }
        }


        /// <summary>
        /// Applies the loaded state once the window is shown. The four style calls also write every
        /// setting back to the registry.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Handle init power and full screen
            SetMiracastPowerStyle();
            SetAirplayPowerStyle();
            SetMiraScreenStyle();
            SetAirScreenStyle();

            // Handle Display name.
            tb_MiraName.Text = m_strMiraName;
            lb_MiraName.Content = m_strMiraName;
            tb_AirName.Text = m_strAirName;

            {
                // Looks for the background server by process name and starts it from the
                // executable's folder only when no such process exists and the file is present.
                Process[] processes = Process.GetProcesses();
                bool bMediaBackRun = false;
                foreach (Process p in processes)
                {
                    if (p.ProcessName.Equals("BRIVERIAMediaBackgroundServer"))
                    {
                        bMediaBackRun = true;
                        break;
                    }
                }

                if (bMediaBackRun == false)
                {
                    string path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                    path += "\\BRIVERIAMediaBackgroundServer.exe";
                    if (File.Exists(path))
                    {
                        Process.Start(path);
                    }
                }
            }

            // 檢查Bonjour service是否存在
            if (m_bAirOn == true && CheckBonjourService() == false)
            {
                PopupWindow pop = new PopupWindow();
                pop.SetPopupMsg(Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("Please install Bonjour Print Service from Apple support site and restart HyStream."));
                pop.ShowDialog();
                Btn_Air_Off_Click(null,null);
            }

            // Without platform support the Miracast panel is hidden, Miracast is saved as off and
            // the check program is never run.
            if (CheckPlatform() == false)
            {
                ChangeUI2OnlyAirplay();
                m_bMiraOn = false;
                SetMiracastPowerStyle();
            }
            else
            {
                // Only with platform support is the checker run; if it finds the machine
                // ineligible while Miracast was saved as on, Miracast is switched off.
                DoCheckMiracast();
                if (m_bEligibleMiracast == false && m_bMiraOn == true)
                {
                    Btn_Mira_Off_Click(null, null);
                }
                            
            }
        }

        /// <summary>
        /// True only when IsSupported.dll sits beside the executable and its IsSupported export
        /// returns true.
        /// </summary>
        private bool CheckPlatform()
        {
            string path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            path += "\\IsSupported.dll";
            if (File.Exists(path))
            {
                if (IsSupported() == true)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Looks for Bonjour\mDNSResponder.exe under the ProgramFiles folder and, when that folder
        /// name ends in " (x86)", under the same path without that suffix. For "C:\Program Files
        /// (x86)" the second path is "C:\Program Files\Bonjour\mDNSResponder.exe". Either hit makes
        /// the result true.
        /// </summary>
        private bool CheckBonjourService()
        {
            String programFilesPath = System.Environment.GetEnvironmentVariable("ProgramFiles");
            String programFilesX86 = "";
            int pos = programFilesPath.IndexOf(" (x86)");
            // pos > 0 also skips a name that starts with " (x86)", which would leave nothing
            // before it.
            if (pos > 0)
            {
                programFilesX86 = programFilesPath.Substring(0, pos);
            }
            
            bool bFind = false;
            string strPath = "\\Bonjour\\mDNSResponder.exe";

            if (programFilesPath.Equals("") == false)
            {
                programFilesPath += strPath;
                if (File.Exists(programFilesPath))
                {
                    bFind = true;
                }

            }

            if (programFilesX86.Equals("") == false)
            {
                programFilesX86 += strPath;
                if (File.Exists(programFilesX86))
                {
                    bFind = true;
                }
            }

            return bFind;

        }

        /// <summary>
        /// Does nothing when AirPlay is already on; without mDNSResponder.exe it shows the install
        /// message and leaves AirPlay off.
        /// </summary>
        private async void Btn_Air_On_Click(object sender, RoutedEventArgs e)
        {
            if (m_bAirOn == false)
            {
                if (CheckBonjourService() == true)
                {
                    m_bAirOn = true;
                    Btn_Air_On.IsEnabled = false;
                    Btn_Air_Off.IsEnabled = false;
                    SetAirplayPowerStyle();
                    ShowLoading(true);

                    // 等待8秒後，再enable button
                    await Task.Delay(8000);

                    ShowLoading(false);
                    Btn_Air_On.IsEnabled = true;
                    Btn_Air_Off.IsEnabled = true;
                }
                else
                {
                    PopupWindow pop = new PopupWindow();
                    pop.SetPopupMsg(Vlc.DotNet.Wpf.Samples.Multi_Language.Translate("Please install Bonjour Print Service from Apple support site and restart HyStream."));
                    pop.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Mirror of Btn_Air_On_Click without the service check; OnLoaded and OnAirKeyDown call it
        /// with null arguments.
        /// </summary>
        private async void Btn_Air_Off_Click(object sender, RoutedEventArgs e)
        {
            if (m_bAirOn == true)
            {
                m_bAirOn = false;
                Btn_Air_On.IsEnabled = false;
                Btn_Air_Off.IsEnabled = false;
                SetAirplayPowerStyle();
                ShowLoading(true);

                // 等待8秒後，再enable button
                await Task.Delay(8000);

                ShowLoading(false);
                Btn_Air_On.IsEnabled = true;
                Btn_Air_Off.IsEnabled = true;
            }
        }

        /// <summary>
        /// Saves default size, then asks the Miracast player window, found by class and title, for
        /// default size with wParam 0.
        /// </summary>
        private void Btn_Mira_DefaultScreen_Click(object sender, RoutedEventArgs e)
        {
            m_bMiraFullScreen = false;
            SetMiraScreenStyle();

            IntPtr hForm = FindWindow("ZaldaRenPlayer", "ZaldaRenPlayer");
            COPYDATASTRUCT cds;
            cds.dwData = 0;
            cds.cbData = 0;
            cds.lpData = IntPtr.Zero;

            SendMessage(hForm, MSG_MAINCONTROLMIRASCREEN, 0, ref cds);
        }

        private void Btn_Mira_FullScreen_Click(object sender, RoutedEventArgs e)
        {
            // While the Miracast player is showing, this window is minimized before full screen is
            // requested.
            if (m_bMiraPlayerShow == true)
            {
                WindowState = WindowState.Minimized;
            }

            m_bMiraFullScreen = true;
            SetMiraScreenStyle();

            IntPtr hForm = FindWindow("ZaldaRenPlayer", "ZaldaRenPlayer");
            COPYDATASTRUCT cds;
            cds.dwData = 0;
            cds.cbData = 0;
            cds.lpData = IntPtr.Zero;

            // wParam 1 means full screen, the same value OnCustomWinProc reads back from the
            // player.
            SendMessage(hForm, MSG_MAINCONTROLMIRASCREEN, 1, ref cds);
        }

        /// <summary>
        /// Same request as Btn_Mira_DefaultScreen_Click, sent to the AirPlay server window with the
        /// AirPlay screen message.
        /// </summary>
        private void Btn_Air_DefaultScreen_Click(object sender, RoutedEventArgs e)
        {
            m_bAirFullScreen = false;
            SetAirScreenStyle();

            IntPtr hForm = FindWindow("AirplayMainServer", "AirplayMainServer");
            COPYDATASTRUCT cds;
            cds.dwData = 0;
            cds.cbData = 0;
            cds.lpData = IntPtr.Zero;

            SendMessage(hForm, MSG_MAINCONTROLAIRSCREEN, 0, ref cds);
        }

        private void Btn_Air_FullScreen_Click(object sender, RoutedEventArgs e)
        {
            if (m_bAirPlayerShow == true)
            {
                WindowState = WindowState.Minimized;
            }

            m_bAirFullScreen = true;
            SetAirScreenStyle();

            IntPtr hForm = FindWindow("AirplayMainServer", "AirplayMainServer");
            COPYDATASTRUCT cds;
            cds.dwData = 0;
            cds.cbData = 0;
            cds.lpData = IntPtr.Zero;

            SendMessage(hForm, MSG_MAINCONTROLAIRSCREEN, 1, ref cds);
        }

        /// <summary>
        /// Saves the Miracast name as typed once the box loses focus.
        /// </summary>
        private void OnMiraNameLostFocus(object sender, RoutedEventArgs e)
        {
            m_strMiraName = tb_MiraName.Text;
            Registry.SetValue(userRoot, "MiracastName", m_strMiraName);
        }

        private void OnAirNameLostFocus(object sender, RoutedEventArgs e)
        {
            m_strAirName = tb_AirName.Text;
            Registry.SetValue(userRoot, "AirplayName", m_strAirName);
        }

        /// <summary>
        /// Writes both names again when the window closes, so the last field values are stored even
        /// without a focus change.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            Registry.SetValue(userRoot, "MiracastName", m_strMiraName);
            Registry.SetValue(userRoot, "AirplayName", m_strAirName);
        }

        /// <summary>
        /// Handles registered messages from the player processes. The screen messages change state
        /// only for wParam 0 (default) or 1 (full screen) and ignore other values; they call the
        /// style methods, so a change made in a player is also saved to the registry.
        /// </summary>
        private void OnCustomWinProc(object sender, MatrixAdminController.MessageEventArgs e)
        {
            // Min Main
            if (e.Message == MSG_MAINCONTROLMIN)
            {
                WindowState = WindowState.Minimized;
            }
            // Air screen
            else if (e.Message == MSG_MAINCONTROLAIRSCREEN)
            {
                if (e.wParam.ToUInt32() == 0)
                {
                    m_bAirFullScreen = false;
                    SetAirScreenStyle();
                }
                else if (e.wParam.ToUInt32() == 1)
                {
                    m_bAirFullScreen = true;
                    SetAirScreenStyle();
                }
            }
            // Mira Screen
            else if (e.Message == MSG_MAINCONTROLMIRASCREEN)
            {
                if (e.wParam.ToUInt32() == 0)
                {
                    m_bMiraFullScreen = false;
                    SetMiraScreenStyle();
                }
                else if (e.wParam.ToUInt32() == 1)
                {
                    m_bMiraFullScreen = true;
                    SetMiraScreenStyle();
                }
            }
            // Air client player Show
            else if (e.Message == MSG_MAINCONTROLAIRSHOW)
            {
                // These visibility flags decide whether the full-screen buttons minimize this
                // window.
                m_bAirPlayerShow = true;
            }
            // Air client player Close
            else if (e.Message == MSG_MAINCONTROLAIRCLOSE)
            {
                m_bAirPlayerShow = false;
            }
            // Mira client player  Show
            else if (e.Message == MSG_MAINCONTROLMIRASHOW)
            {
                m_bMiraPlayerShow = true;
            }
            // Mira client player Close
            else if (e.Message == MSG_MAINCONTROLMIRACLOSE)
            {
                m_bMiraPlayerShow = false;
            }
        }


        /// <summary>
        /// Puts m_strMiraName back into tb_MiraName whenever the raising box's text changes, so
        /// typed text there is replaced by the stored name.
        /// </summary>
        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            tb_MiraName.Text = m_strMiraName;
        }


        private void OnMiraKeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// On Enter, saves the AirPlay name and restarts AirPlay: off, then on 8 seconds later. If
        /// AirPlay was already off, the off call does nothing and the on call after the delay
        /// switches it on.
        /// </summary>
        private async void OnAirKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                m_strAirName = tb_AirName.Text;
                Registry.SetValue(userRoot, "AirplayName", m_strAirName);
                Btn_Air_Off_Click(null, null);
                await Task.Delay(8000);
                Btn_Air_On_Click(null, null);
            }

        }
    }
}
