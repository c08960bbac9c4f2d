/*
 * Runs a video sink window that starts a Wi-Fi Direct display broadcaster on a worker thread when
 * a registry value turns on, and shows a separate player window inside its frame. A one-second
 * timer polls the registry and acts on flags that the broadcaster and RTSP callbacks set on their
 * own threads, so popups, showing the video and closing the window all happen on the UI thread. A
 * Provision event blocks its callback thread on a shared ManualResetEvent until the timer has
 * shown the accept popup. Full-screen and normal modes resize the header and bottom bars, pass the
 * mode to the player window, store it in the registry and tell a main-control window, found by
 * class name, through registered window messages. That window can switch the mode back through the
 * same message.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.InteropServices;
using MiracastLib;
using System.Threading;
using ZaldaRen.Control;
using Microsoft.Win32;
using System.Windows.Threading;
using static Vlc.DotNet.Wpf.Samples.WFDBroadcast;
using System.Net;
using System.Windows.Media.TextFormatting;
using static Vlc.DotNet.Wpf.Samples.RTSPCommunication;
using static MiracastLib.Class1;
using System.Windows.Interop;
using System.Security.Cryptography;
using System.Security.Policy;
using MatrixAdminController;

namespace Vlc.DotNet.Wpf.Samples
{
    public partial class MainWindow : Window
    {

        #region Dll Import

        /// <summary>
        /// Sends text to an attached debugger. It is the only logging in this class, and every
        /// exception handler here that reports anything reports through it.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern void OutputDebugString(string str);     

        /// <summary>
        /// Matches a top-level window by class name and title and returns IntPtr.Zero when none
        /// matches. Every lookup here uses the same class name and title for the main-control
        /// window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Queues the message on the target window's thread and returns without waiting for it to
        /// be handled. The show and close notices go out this way.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr PostMessage(IntPtr hWnd, uint Msg, UIntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Sequential layout keeps the fields in their declared order, so the struct passed by
        /// reference matches the native COPYDATASTRUCT layout.
        /// </summary>
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]

        public struct COPYDATASTRUCT
        {
            public uint dwData;
            public int cbData;
            public IntPtr lpData;
        }


        /// <summary>
        /// The callers here send this struct with zero size and a null data pointer, so only the
        /// message id and wParam carry meaning.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern System.Int64 SendMessage(IntPtr hWnd, uint Msg, uint wParam, ref COPYDATASTRUCT lParam);


        /// <summary>
        /// Windows returns the same id for the same string to every process in the session. That is
        /// how this window and the main-control window agree on message numbers without sharing
        /// constants.
        /// </summary>
        [DllImport("user32.dll")]
        static extern UInt32 RegisterWindowMessage(String lpMsgString);
        #endregion


        private INIClass SetIni = new INIClass();

        /// <summary>
        /// Static event that starts unsignaled. The broadcaster's Provision callback waits on it
        /// and the UI timer handler sets it after the popup has been answered.
        /// </summary>
        static ManualResetEvent mre = new ManualResetEvent(false);

        /// <summary>
        /// True while streaming is stopped. Start_MiraCast and Stop_MiraCast each flip it and
        /// return early if it is already in their target state, so repeated timer ticks that read
        /// the same registry value do nothing.
        /// </summary>
        private bool StartFlag = true;

        /// <summary>
        /// Passed as the sink callback to WFDDisplaySinkStart by Start.
        /// </summary>
        private WFDDisplaySinkStartCallback _miracastCallback = null;
        /// <summary>
        /// _timer and _startTimer form a stop-then-restart pair: the first tick stops the sink and
        /// hands off to the second, whose tick calls Start.
        /// </summary>
        private DispatcherTimer _timer;
        private DispatcherTimer _startTimer;
        /// <summary>
        /// Passed to the WFDBroadcast constructor in SetupWFD. Holding it in a field keeps the
        /// delegate reachable for as long as this window lives.
        /// </summary>
        private WFDBroadcastEventHandler _wfdBroadcastCallback;
        private WFDBroadcast _wfdBroadcast;
        /// <summary>
        /// Session handle from the most recent TriggerRTSP event.
        /// </summary>
        private IntPtr _lastSession;
        /// <summary>
        /// Handed to RTSPCommunication when SetupRtspCommunication first creates it.
        /// </summary>
        private RTSPCommunicationEventHandler _rtspCommCallback;
        private RTSPCommunicationEventHandler _udpEventHandler;
        private RTSPCommunicationEventHandler _UIBCEventHandler;
        /// <summary>
        /// Created lazily on the first TriggerRTSP event and reused for every later one.
        /// </summary>
        private RTSPCommunication _rtspComm;

        /// <summary>
        /// Set on a broadcaster callback thread during Provision. The timer handler clears it,
        /// shows the popup and releases the waiting thread.
        /// </summary>
        public bool PopupFlag = false;

        /// <summary>
        /// Set when the RTSP trigger response arrives. The next timer tick clears it and makes the
        /// windows visible.
        /// </summary>
        public bool DisplayFlag = false;

        /// <summary>
        /// Set on Fail or Disconnected broadcaster events. The timer handler closes the window when
        /// it sees it.
        /// </summary>
        public bool CloseMiracastFlag = false;

        /// <summary>
        /// The ids come from names registered in the field initializers. MiraScreenChange is sent
        /// when the mode changes and is also received from the main control, with wParam 1 for full
        /// screen and 0 for normal.
        /// </summary>
        private uint MSG_MAINCONTROLMIN = RegisterWindowMessage("MinMainCtl");
        private uint MSG_MAINCONTROLMIRASCREEN = RegisterWindowMessage("MiraScreenChange");
        private uint MSG_MAINCONTROLMIRASHOW = RegisterWindowMessage("MiraPlayerShow");
        private uint MSG_MAINCONTROLMIRACLOSE = RegisterWindowMessage("MiraPlayerClose");

        /// <summary>
        /// Runs SetupWFD. Start_MiraCast creates it, and Stop_MiraCast joins it and then aborts it.
        /// </summary>
        Thread WiFiDirectThread;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
        /// IniTimer_Elapsed sends its work to the Dispatcher.
        /// </summary>
        public System.Timers.Timer m_CheckIniTimer = null;

        /// <summary>
        /// A separate top-level window that this one positions, shows, hides and closes. It gets a
        /// back reference through _MainWindow.
        /// </summary>
        private ZaldaRen.Control.ControlPanelWindow MyVlcPlayer;

        /// <summary>
        /// The player window is created and shown first, then hidden after the polling timer
        /// starts. The timer's first tick runs through Dispatcher.Invoke, so it is processed on
        /// this UI thread only after the constructor has finished.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // The player stays hidden until a DisplayFlag tick or a window state change makes it
            // visible.
            MyVlcPlayer = new ZaldaRen.Control.ControlPanelWindow();
            MyVlcPlayer._MainWindow = this;
            MyVlcPlayer.Show(); 
            GridHeader.Visibility = Visibility.Hidden;
            GridBottom.Visibility = Visibility.Hidden;

            // Storing the method groups once gives one delegate instance each, which is what gets
            // passed to the broadcaster and the RTSP layer.
            _rtspCommCallback = OnRTSPCommunicationCallback;
            _wfdBroadcastCallback = OnWFDBroadcastCallback;

            //ini讀取路徑
            string path =  Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\BRIVERIA\MiraCast" + @"\MiraCast.ini";
            // The ini path sits under the per-user LocalApplicationData folder.
            SetIni.IniFile(path);

            // Set to fire every 1000 ms and repeat, so the registry is polled once a second for
            // the life of the window.
            m_CheckIniTimer = new System.Timers.Timer();
            //設定時間間隔
            m_CheckIniTimer.Interval = 1000;
            //設定是否執行System.Timers.Timer.Elapsed事件
            m_CheckIniTimer.Enabled = true;
            //設定執行次數,FALSE一次，TRUE一直執行
            m_CheckIniTimer.AutoReset = true;
            //要執行的作業
            m_CheckIniTimer.Elapsed += new System.Timers.ElapsedEventHandler(IniTimer_Elapsed);
            m_CheckIniTimer.Start();

            // Hidden again after being shown above; it becomes visible only when playback is
            // triggered or the window state changes.
            MyVlcPlayer.Visibility = Visibility.Hidden;

            //語言選擇初始化
            Multi_Language.IniInitial();
            // Both the active and the dimmed variant of each size button get the same translated
            // tooltip, because the code swaps which variant is visible.
            btn_Exit.ToolTip = Multi_Language.Translate("Close");
            btn_Small.ToolTip = Multi_Language.Translate("Minimize");
            Btn_Full.ToolTip = Multi_Language.Translate("Full Screen");
            Btn_Full_d.ToolTip = Multi_Language.Translate("Full Screen");
            Btn_Normal.ToolTip = Multi_Language.Translate("Default Size");
            Btn_Normal_d.ToolTip = Multi_Language.Translate("Default Size");

            // SystemEvents.PowerModeChanged is a static event. Only Resume acts, by closing this
            // window.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            // Hands OnCustomWinProc to Regist as the handler for incoming window messages.
            Regist r = new Regist();
            //委托注册消息处理方法
            r.RegistFormMessage(this.OnCustomWinProc);



        }
        /// <summary>
        /// Reacts only to MiraScreenChange: wParam 0 switches to normal size, 1 to full screen, and
        /// any other value is ignored. FullScreen and NormalScreen do not send the message
        /// themselves, so a mode change that arrives here is not echoed back to the sender.
        /// </summary>
        public void OnCustomWinProc(object sender, MessageEventArgs e)
        {
            if (e.Message == MSG_MAINCONTROLMIRASCREEN)
            {
                
                if (e.wParam.ToUInt32()==0)
                {
                    //全螢幕切回原始大小
                   NormalScreen();                    
                }
                else if (e.wParam.ToUInt32() ==1)
                {
                    //原始大小變全螢幕
                    FullScreen();

                }
            }

        }
        #region SystemEvents WiFi
    
        /// <summary>
        /// On resume from sleep the window closes. Window_Closed then closes the player and posts
        /// the close notice. StatusChange and Suspend are ignored.
        /// </summary>
        protected void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    this.Close();
                    break;

                case PowerModes.StatusChange:
                    break;

                case PowerModes.Suspend:
                    break;
            }
        }
            #endregion SystemEvents WiFi

            #region IniTimer
       
        /// <summary>
        /// Each tick first syncs streaming with the MiracastPower registry value, then handles
        /// PopupFlag, DisplayFlag and CloseMiracastFlag in that order. For example, if the value
        /// reads "on" for several ticks, the first tick starts the worker thread and the later ones
        /// return at once because StartFlag is already false.
        /// </summary>
        protected void IniTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Invoke blocks this pool thread until the delegate has run on the UI thread. A tick
            // that fires meanwhile waits its turn on another pool thread, so the bodies never
            // overlap.
            this.Dispatcher.Invoke(new Action(delegate
            {
                //讀ini 設定
                string iniWord = GetRegistring("MiracastPower");
                // Exact, case-sensitive match. A missing key or value reads as "" and any value
                // other than "on" counts as off, which stops streaming if it was started.
                if (iniWord == "on")
                {
                    Start_MiraCast();
                }
                else
                {
                    Stop_MiraCast();
                }

                // The broadcaster thread that set this flag is still blocked in mre.WaitOne until
                // the Set below.
                if (PopupFlag == true)      
                {
                    //WiFi確認縮連線視窗
                    PopupFlag = false;                    
                    ZaldaRen.Control.PopupWindow pop = new ZaldaRen.Control.PopupWindow();
                    // A false answer closes the window. mre is set afterwards in both cases, so
                    // the callback thread always resumes.
                    if (pop.ShowPopupMessageBox() == false)
                    {
                        
                        this.Close();                                             
                    }
                    // Releases the Provision callback thread blocked in OnWFDBroadcastCallback.
                    mre.Set();                  
                }

                if (DisplayFlag == true)            
                {
                    //顯現影片視窗
                    DisplayFlag = false;
                    // Tells the main-control window that the player is being shown. The post does
                    // not wait for a reply.
                    IntPtr hMainControl = FindWindow("AirplayMainControl", "AirplayMainControl");
                    PostMessage(hMainControl, MSG_MAINCONTROLMIRASHOW, UIntPtr.Zero, IntPtr.Zero);

                    // Restores the last saved size mode, sized from the primary screen width as
                    // FullScreen() does.
                    string isFullScreen = GetRegistring("MiracastFullScreen");
                    // "true" is the exact string FullScreen writes. Any other value, including ""
                    // when the key is missing, takes the plain show branch.
                    if (isFullScreen == "true")
                    {
                        Btn_Full.Visibility = Visibility.Hidden;
                        Btn_Full_d.Visibility = Visibility.Visible;
                        Btn_Normal.Visibility = Visibility.Visible;
                        Btn_Normal_d.Visibility = Visibility.Hidden;
                        this.Visibility = Visibility.Visible;
                        MyVlcPlayer.Visibility = Visibility.Visible;
                        GridBackGround.Visibility = Visibility.Hidden;
                        WindowState = System.Windows.WindowState.Maximized;
                        double ScreenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
                        MainGrid.Width = ScreenWidth;
                        GridHeader.Width = ScreenWidth; GridHeaderForeg.Width = ScreenWidth; ImgHeader.Width = ScreenWidth;
                        GridBottom.Width = ScreenWidth; GridBottomForeg.Width = ScreenWidth; ImgBottom.Width = ScreenWidth;
                        GridHeader.Margin = new Thickness(0, 0, 0, 0); GridHeaderForeg.Margin = new Thickness(0, 0, 0, 0);
                        GridBottom.Margin = new Thickness(0, 0, 0, 0); GridBottomForeg.Margin = new Thickness(0, 0, 0, 0);

                        // Unlike FullScreen, this branch leaves the registry and focus unchanged
                        // and makes the window Topmost, which NormalScreen later clears.
                        MyVlcPlayer.VlcFullScreen();
                        this.Topmost = true;                        
                        this.ShowInTaskbar = true;
                    }
                    else
                    {
                        // Shows both windows at their current size and leaves the size buttons as
                        // they are.
                        this.Visibility = Visibility.Visible;
                        MyVlcPlayer.Visibility = Visibility.Visible;
                        this.ShowInTaskbar = true;
                    }
                        
                }
                
                // Closing raises Window_Closed, which closes the player and posts the close
                // notice.
                if(CloseMiracastFlag == true)
                {
                    this.Close();
                }


               
            }));

        } // End IniTimer_Elapsed

        /// <summary>
        /// Reads a string value from the fixed key under HKEY_LOCAL_MACHINE and returns "" when the
        /// value is missing. It also returns "" when the key cannot be opened, because the null
        /// MyReg then throws inside the try and the catch returns the initial "".
        /// </summary>
        public string GetRegistring(string MiracastStr)
        {
            string RealMiracastStr = "";
            string MiracastKeyName = "SOFTWARE\\Wow6432Node\\BRIVERIA\\HyStream";

            try
            {

            RegistryKey RootKey = Microsoft.Win32.Registry.LocalMachine;
            RegistryKey MyReg = RootKey.OpenSubKey(MiracastKeyName);
            RealMiracastStr = MyReg.GetValue(MiracastStr, "").ToString();
           // Both keys are closed only on success. On an exception the method returns before
           // reaching this line.
           RootKey.Close(); MyReg.Close();

            }catch(Exception e)
            {
                return RealMiracastStr;
            }

            return RealMiracastStr;

        } // GetRegistring

        /// <summary>
        /// Writes a string value under the same key, opened for writing. Any failure, such as a
        /// missing key or refused write access to HKEY_LOCAL_MACHINE, is swallowed, and the stored
        /// mode then stays as it was.
        /// </summary>
        public void SetRegistring(string MiracastStr, string WriteStr)
        {
            string MiracastKeyName = "SOFTWARE\\Wow6432Node\\BRIVERIA\\HyStream";

            try
            {

                RegistryKey RootKey = Microsoft.Win32.Registry.LocalMachine;
                RegistryKey MyReg = RootKey.OpenSubKey(MiracastKeyName , true);
                MyReg.SetValue(MiracastStr, WriteStr, RegistryValueKind.String);
                RootKey.Close(); MyReg.Close();

            }
            catch (Exception e)
            {
                
            }

        } // SetRegistring



        #endregion IniTimer

        #region WiFiDirectStart
        /// <summary>
        /// Proceeds only on the first call after a stop. The window is 824×624 and the player
        /// 804×604, leaving a 10-pixel border on each side that matches the 10-pixel offset applied
        /// in Window_LocationChanged.
        /// </summary>
        private void Start_MiraCast()
        {                                                 
            if (StartFlag==true)
            {
                StartFlag = false;
            }
            else
            {
                return;
            }
            
            try
            {
                //初始化視窗大小
                this.Width = 824;
                this.Height = 624;

                MyVlcPlayer.Width = 804;
                MyVlcPlayer.Height = 604;
                
                // Creating and starting the broadcaster happens on a new thread, so the UI thread
                // returns to the timer at once.
                WiFiDirectThread = new Thread(new ThreadStart(SetupWFD));
                WiFiDirectThread.Start();

            }
            catch (Exception e)
            {
                OutputDebugString("SetupWFD Exception");

            }
        }
        /// <summary>
        /// Proceeds only if a start has happened since the last stop. Otherwise WiFiDirectThread
        /// and _wfdBroadcast would not exist yet.
        /// </summary>
        private void Stop_MiraCast()
        {
            if(StartFlag == false)
            {
                StartFlag = true;
            }
            else
            {
                return;
            }
            
            try
            {
                // Stop first waits for SetupWFD to finish, so the broadcaster it starts exists,
                // then runs in this order: playback, then the broadcaster, then the thread that
                // created it.
                WiFiDirectThread.Join(); MyVlcPlayer.VlcStop(); _wfdBroadcast.Stop(); WiFiDirectThread.Abort();
                
            }
            catch (Exception e)
            {
                OutputDebugString("SetupWFD Exception");

            }
        }
        #endregion

        #region Event Handler

        /// <summary>
        /// TriggerRSP sets DisplayFlag and then starts playback. The windows appear on the next
        /// timer tick, up to a second later. Info, TriggerDisconnect and other event types only log
        /// or do nothing.
        /// </summary>
        private void OnRTSPCommunicationCallback(object sender, RTSPEventArgs args)
        {
            try
            {
                switch (args.RTSPEventType)
                {
                    case RTSPEventArgs.EventArgsType.Info:
                        break;

                    case RTSPEventArgs.EventArgsType.TriggerRSP:
                        OutputDebugString("Trigger VLC Playback");
                        DisplayFlag = true;                        
                        MyVlcPlayer.VlcPlay();
                        break;

                    case RTSPEventArgs.EventArgsType.TriggerDisconnect:
                        OutputDebugString("Trigger Disconnect");
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                OutputDebugString(ex.ToString());
            }
        }

     

        /// <summary>
        /// Only three cases change state: TriggerRTSP opens the RTSP session, Provision blocks for
        /// the user's answer, and Fail or Disconnected request a close. Every other event type only
        /// logs or is ignored.
        /// </summary>
        private void OnWFDBroadcastCallback(object sender, WFDBroadcastEventArgs args)
        {
            
            try
            {
               
                switch (args.WFDEventType)
                {
                    case WFDBroadcastEventArgs._WFDEventType.Info:
                        break;

                    case WFDBroadcastEventArgs._WFDEventType.TriggerRTSP:
                        OutputDebugString("_WFDEventType.TriggerRTSP");
                        // Opens RTSP to the address and port carried by the event, then records
                        // the event's session handle.
                        SetupRtspCommunication(args.RtspAddr, args.RtspPort);
                        _lastSession = args.SessionHandle;
                        break;

                    case WFDBroadcastEventArgs._WFDEventType.Error:
                        OutputDebugString("_WFDEventType.Error");
                        break;

                    case WFDBroadcastEventArgs._WFDEventType.ShowKeypad:
                        OutputDebugString("_WFDEventType.ShowKeypad");
                        break;

                    case WFDBroadcastEventArgs._WFDEventType.HideKeypad:
                        OutputDebugString("_WFDEventType.HideKeypad");
                        break;

                    case WFDBroadcastEventArgs._WFDEventType.TriggerDisconnect:
                        OutputDebugString("_WFDEventType.TriggerDisconnect");
                        break;

                    case WFDBroadcastEventArgs._WFDEventType.Provision:
                        OutputDebugString("_WFDEventType.Provision");
                        // Blocks this callback thread until the UI timer has shown the accept
                        // popup and called mre.Set(). The event is reset first, so every
                        // Provision waits for its own answer.
                        mre.Reset();
                        PopupFlag = true;
                        mre.WaitOne();
                        break;

                    case WFDBroadcastEventArgs._WFDEventType.NeedRestart:
                        break;

                    case WFDBroadcastEventArgs._WFDEventType.Reconnect:
                        OutputDebugString("_WFDEventType.Reconnect");
                        break;

                    case WFDBroadcastEventArgs._WFDEventType.Fail:
                        OutputDebugString("_WFDEventType.Fail");
                        // Picked up by the next timer tick, which closes the window.
                        CloseMiracastFlag = true;
                        break;

                    case WFDBroadcastEventArgs._WFDEventType.Disconnected:
                        CloseMiracastFlag = true;
                        OutputDebugString("_WFDEventType.Disconnected");
                        break;

                    case WFDBroadcastEventArgs._WFDEventType.initFail:
                        OutputDebugString("_WFDEventType.initFail");
                        break;
                    case WFDBroadcastEventArgs._WFDEventType.Ready:
                        OutputDebugString("_WFDEventType.Ready");
                        break;
                    default:
                        break;
                }
            }
            catch(Exception e)
            {
                OutputDebugString(e.ToString());
            }
        }
        #endregion

        /// <summary>
        /// A single RTSPCommunication is created on first use and kept, and each call starts
        /// communication with the address and port it receives.
        /// </summary>
        private void SetupRtspCommunication(IPAddress addr, UInt16 port)
        {
            if (_rtspComm == null)
            {
                _rtspComm = new RTSPCommunication(_rtspCommCallback);
            }

            _rtspComm.StartCommunication(addr, port);
        }

        /// <summary>
        /// Runs on WiFiDirectThread. Stop_MiraCast joins that thread before calling
        /// _wfdBroadcast.Stop, so the field has been assigned by then.
        /// </summary>
        private void SetupWFD()
        {
            _wfdBroadcast = new WFDBroadcast(_wfdBroadcastCallback); _wfdBroadcast.Start();
        }

        /// <summary>
        /// Takes pointers to a native notification and a native result block and always returns 0,
        /// including when an exception is caught. A null notification pointer is ignored.
        /// PtrToStructure yields managed copies, so changes to Result reach native memory only
        /// through StructureToPtr.
        /// </summary>
        private int OnSinkNotification(IntPtr Context, IntPtr ptrNotification, 
            IntPtr ptrNotificationResult)
        {
            if (ptrNotification != IntPtr.Zero)             
            {
                MiracastLib.Class1.WFD_DISPLAY_SINK_NOTIFICATION Notification =
                    (MiracastLib.Class1.WFD_DISPLAY_SINK_NOTIFICATION)
                    Marshal.PtrToStructure(ptrNotification,
                        typeof(MiracastLib.Class1.WFD_DISPLAY_SINK_NOTIFICATION));
                try
                {
                    switch (Notification.type)
                    {
                        case MiracastLib.Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.
                            ProvisioningRequestNotification:
                            if (ptrNotificationResult != IntPtr.Zero)
                            {
                                MiracastLib.Class1.WFD_DISPLAY_SINK_NOTIFICATION_RESULT Result =
                                    (MiracastLib.Class1.WFD_DISPLAY_SINK_NOTIFICATION_RESULT)
                                    Marshal.PtrToStructure(ptrNotificationResult,
                                    typeof(MiracastLib.Class1.WFD_DISPLAY_SINK_NOTIFICATION_RESULT));
                                Result.type = MiracastLib.Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.
                                    ProvisioningRequestNotification;
                                
                                
                                // Header constants written into the result before it is marshaled
                                // back.
                                Result.Header.Length = 0x18;
                                Result.Header.Type = 0x01;
                                Result.Header.Revision = 0x01;

                                // The chosen method decides which of the three branches below
                                // writes the result.
                                Result.ProvisioningData.ConfigMethod =
                                    ChooseLocalConfigMethodFromLocalSupported(
                                    Notification.ProvisioningRequestInfo.PossibleConfigMethods);
                                if (Result.ProvisioningData.ConfigMethod ==
                                    MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD.
                                    DOT11_WPS_CONFIG_METHOD_PUSHBUTTON)
                                {
                                    OutputDebugString("Connecting with auto pushbutton\n");
                                    // Writes the result back. Passing true asks the marshaler to
                                    // release reference fields of the old contents first; the
                                    // display branch passes false.
                                    Marshal.StructureToPtr(Result,
                                        ptrNotificationResult,
                                        true);

                                    
                                    // Formats the first 24 bytes of the written block as hex, 8
                                    // bytes per row, into a local string.
                                    string szResult = "";
                                    for (int i = 0; i < 3 * 8; i++)
                                    {
                                        szResult += String.Format("{0:x2} ", Marshal.ReadByte(ptrNotificationResult + i));
                                        if (i % 8 == 7) szResult += "\n";
                                    }

                                }
                                
                                if (Result.ProvisioningData.ConfigMethod ==
                                    MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD.
                                    DOT11_WPS_CONFIG_METHOD_DISPLAY)
                                {
                                    OutputDebugString("Connecting with display: \n");
                                    string PIN = "00000000";
                                    // The passkey length of 8 matches the 8 ASCII bytes of PIN.
                                    Result.ProvisioningData.uPassKeyLength = 8;

                                    byte[] PINarr = System.Text.Encoding.ASCII.GetBytes(PIN);
                                    string szPin = "";
                                    for (int i = 0; i < PINarr.Length; i++)
                                        szPin += String.Format("{0:x2} ", PINarr[i]);

                                    // The struct is written first and the passkey bytes after it,
                                    // so they land at byte offset 16 (2 × 8) of the block and the
                                    // struct write cannot overwrite them.
                                    Marshal.StructureToPtr(Result,
                                        ptrNotificationResult, false);

                                    
                                    Marshal.Copy(PINarr, 0, ptrNotificationResult + 2 * 8, PINarr.Length);

                                    string szResult = "";
                                    for (int i = 0; i < 3 * 8; i++)
                                    {
                                        szResult += String.Format("{0:x2} ", Marshal.ReadByte(ptrNotificationResult + i));
                                        if (i % 8 == 7) szResult += "\n";
                                    }

                                }
                                
                                if (Result.ProvisioningData.ConfigMethod ==
                                    MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD.
                                    DOT11_WPS_CONFIG_METHOD_KEYPAD)
                                {
                                    OutputDebugString(
                                        "DOT11_WPS_CONFIG_METHOD_KEYPAD: \n");
                                }
                            }
                            break;

                        case MiracastLib.Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.
                            ReconnectRequestNotification:
                            OutputDebugString(
                                "ReconnectRequestNotification: \n");
                            break;

                        case MiracastLib.Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.
                            ConnectCompleteNotification:  
                            OutputDebugString(
                                "ConnectCompleteNotification: \n");
                           
                         
                            if (Notification.ConnectCompleteInfo.strProfile !=
                                IntPtr.Zero)
                            {
                                // The profile string is read into a local only when its pointer is
                                // non-null.
                                string szSSID = Marshal.PtrToStringAuto(
                                    Notification.ConnectCompleteInfo.strProfile);
                            }

                            //處理IPByte
                            byte[] ipbyte = new byte[4];
                            // Copies the 4 bytes at byte offsets 292 to 295 of the raw
                            // notification. IPAddress(byte[]) uses the first byte read as the
                            // first octet.
                            for (int i = 0; i < ipbyte.Length; i++)
                            {
                                ipbyte[i] = Marshal.ReadByte(ptrNotification, 292 + i);
                                 
                            }
                                // The port comes from the marshaled copy, while the address comes
                                // from the raw bytes above.
                                ushort port = Notification.ConnectCompleteInfo.uRTSPPort;
                                IPAddress IP = new IPAddress(ipbyte);

                            //處理port和ip
                            OutputDebugString("ConnectCompleteNotification: rtspAddr.ToString()" + IP.ToString());
                            OutputDebugString("ConnectCompleteNotification: rtspPort.ToString()" + port.ToString());

                            break;

                        case MiracastLib.Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.
                            ConnectFailedNotification:
                            OutputDebugString("ConnectFailedNotification");
                            break;

                        case MiracastLib.Class1.WFD_DISPLAY_SINK_NOTIFICATION_TYPE.
                            DisconnectedNotification:
                            OutputDebugString("DisconnectedNotification");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    OutputDebugString("exception1");
                }
            }

            // The native caller gets 0 in every case.
            return 0;
        }

        //處理卡住
        private void _timer_Tick(object sender, EventArgs e)
        {
            // Stops itself so it fires only once, stops the sink, then lets _startTimer call Start
            // on its own tick.
            _timer.Stop();

            WFDDisplaySinkStop();

            _startTimer.Start();
        }
        private void _startTimer_Tick(object sender, EventArgs e)
        {
            // One-shot as well: it stops itself before restarting the sink.
            _startTimer.Stop();
            Start();
        }
        /// <summary>
        /// Starts the display sink with device category 7, subcategory 4, autoconnect off, a null
        /// context and _miracastCallback. A return of 0 means success; any other value or an
        /// exception is only logged.
        /// </summary>
        public void Start()
        {
            try
            {
                ushort deviceCategory = 7;
                ushort deviceSubCategory = 4;
                bool fAutoconnect = false;
                long ret = WFDDisplaySinkStart(
                    deviceCategory, deviceSubCategory, fAutoconnect,
                    IntPtr.Zero, _miracastCallback);
                if (ret == 0)
                { 
                    OutputDebugString("Start success!!!");

                    return;
                }
                else
                { 
                    OutputDebugString("Start failed!!!");
                }
            }
            catch (Exception ex)
            { 
                OutputDebugString("Start exception!!!");
            }
        }

        /// <summary>
        /// Starts from push button, then keypad overrides it and display overrides keypad. So p =
        /// keypad|display gives display, p = push button only gives push button, and p = 0 still
        /// gives push button.
        /// </summary>
        private MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD
            ChooseLocalConfigMethodFromLocalSupported(
            MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD p)
        {
            MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD method = 0;
            try
            {
                bool bKeypad = false;
                bool bPushButton = false;
                bool bPin = false;
                if ((p & MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD.
                    DOT11_WPS_CONFIG_METHOD_KEYPAD) != 0)
                {
                    bKeypad = true;
                }
                if ((p & MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD.
                    DOT11_WPS_CONFIG_METHOD_PUSHBUTTON) != 0)
                {
                    bPushButton = true;
                }
                if ((p & MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD.
                    DOT11_WPS_CONFIG_METHOD_DISPLAY) != 0)
                {
                    bPin = true;
                }

                method = MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD.
                        DOT11_WPS_CONFIG_METHOD_PUSHBUTTON;

                if (bKeypad)
                {
                    method = MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD.
                        DOT11_WPS_CONFIG_METHOD_KEYPAD;
                }
                if (bPin)
                {
                    method = 
                    MiracastLib.Class1.DOT11_WPS_CONFIG_METHOD.
                    DOT11_WPS_CONFIG_METHOD_DISPLAY;
                }
            }
            catch (Exception ex)
            {
            }

            return method;
        }

        /// <summary>
        /// Shows a modal OK/Cancel box and returns true only when OK is pressed.
        /// </summary>
        public bool ShowConnectMessageBox()
        {
            bool rtnbool = false;
            if (MessageBox.Show("Connect.", "Yes or No", 
                MessageBoxButton.OKCancel) == MessageBoxResult.OK)

                rtnbool = true;

            return rtnbool;


            }

        private void btn_Exit_Click(object sender, RoutedEventArgs e)
        {
            // Closing this window runs Window_Closed, which also closes the player and posts the
            // close notice.
            this.Close();
            MyVlcPlayer.Close();

        }

        /// <summary>
        /// DragMove works only while the left button is down, which is why it is bound to
        /// MouseLeftButtonDown.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Begin dragging the window
            this.DragMove();
        }


        /// <summary>
        /// Applies full screen locally, then sends MiraScreenChange with wParam 1 so the main
        /// control learns the new mode.
        /// </summary>
        private void Btn_Full_Click(object sender, RoutedEventArgs e)
        {
            // Screen full
            FullScreen();
            IntPtr hMainControl = FindWindow("AirplayMainControl", "AirplayMainControl");

            // All struct fields are zero, so the message id and wParam alone carry the mode.
            COPYDATASTRUCT mess;
            mess.cbData = 0;
            mess.dwData = 0;
            mess.lpData = IntPtr.Zero;

            // SendMessage waits until the main-control window has handled the message.
            MainWindow.SendMessage(hMainControl, MSG_MAINCONTROLMIRASCREEN, 1, ref mess);
        }

        /// <summary>
        /// The three bars take the primary screen width with zero margins, and the player is
        /// switched to full screen as well.
        /// </summary>
        private void FullScreen()
        {

            // Screen full  

            GridBackGround.Visibility = Visibility.Hidden;
            WindowState = System.Windows.WindowState.Maximized;
            // Maximizing leaves this.Width as it was, so the bars take the primary screen width.
            double ScreenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
            MainGrid.Width = ScreenWidth;
            GridHeader.Width = ScreenWidth; GridHeaderForeg.Width = ScreenWidth; ImgHeader.Width = ScreenWidth;
            GridBottom.Width = ScreenWidth; GridBottomForeg.Width = ScreenWidth; ImgBottom.Width = ScreenWidth;
            GridHeader.Margin = new Thickness(0, 0, 0, 0); GridHeaderForeg.Margin = new Thickness(0, 0, 0, 0);
            GridBottom.Margin = new Thickness(0, 0, 0, 0); GridBottomForeg.Margin = new Thickness(0, 0, 0, 0);

            MyVlcPlayer.VlcFullScreen();

            // Focus comes back to this window after the player has been resized.
            this.Focus();
            Btn_Full.Visibility = Visibility.Hidden;
            Btn_Full_d.Visibility = Visibility.Visible;
            Btn_Normal.Visibility = Visibility.Visible;
            Btn_Normal_d.Visibility = Visibility.Hidden;

            // Stored as the exact string that the DisplayFlag path compares against on the next
            // show.
            SetRegistring("MiracastFullScreen", "true");
        }



        /// <summary>
        /// Applies normal size locally, then sends MiraScreenChange with wParam 0.
        /// </summary>
        private void Btn_Normal_Click(object sender, RoutedEventArgs e)
        {
            // Screen normal
            NormalScreen();

            IntPtr hMainControl = FindWindow("AirplayMainControl", "AirplayMainControl");

            COPYDATASTRUCT mess;
            mess.cbData = 0;
            mess.dwData = 0;
            mess.lpData = IntPtr.Zero;
            
            MainWindow.SendMessage(hMainControl, MSG_MAINCONTROLMIRASCREEN, 0, ref mess);

        }

        /// <summary>
        /// Restores the windowed layout. MainGrid follows this.Width, which is 824 once
        /// Start_MiraCast has run.
        /// </summary>
        private void NormalScreen()
        {
            // Screen normal
            GridBackGround.Visibility = Visibility.Visible;
            WindowState = System.Windows.WindowState.Normal;
            MainGrid.Width = this.Width;
            // These are the fixed 800 pixel bar widths and 12 pixel margins from the XAML layout.
            GridHeader.Width = 800; GridHeaderForeg.Width = 800; ImgHeader.Width = 800;
            GridBottom.Width = 800; GridBottomForeg.Width = 800; ImgBottom.Width = 800;
            GridHeader.Margin = new Thickness(12, 12, 12, 0); GridHeaderForeg.Margin = new Thickness(12, 12, 12, 0);
            GridBottom.Margin = new Thickness(12, 0, 12, 12); GridBottomForeg.Margin = new Thickness(12, 0, 12, 12);

            // The player returns to its normal size as well.
            MyVlcPlayer.VlcNormalScreen();

            this.Focus();
            Btn_Normal.Visibility = Visibility.Hidden;
            Btn_Normal_d.Visibility = Visibility.Visible;
            Btn_Full.Visibility = Visibility.Visible;
            Btn_Full_d.Visibility = Visibility.Hidden;

            // Stored as "false", so the next show keeps the normal layout. Topmost is cleared here
            // because the full-screen restore path sets it.
            SetRegistring("MiracastFullScreen", "false");
            Topmost = false;
        }

        /// <summary>
        /// The player is a separate top-level window, so minimizing this one does not hide it; it
        /// has to be hidden explicitly.
        /// </summary>
        private void btn_Small_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
            MyVlcPlayer.Visibility = Visibility.Hidden;
            this.ShowInTaskbar = true;
        }

       

        /// <summary>
        /// Keeps the player 10 pixels in from this window's top-left corner, matching the 824
        /// versus 804 size difference.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            MyVlcPlayer.Left = this.Left + 10;
            MyVlcPlayer.Top = this.Top + 10;
        }

        /// <summary>
        /// The player's mode follows the buttons: Btn_Normal_d is visible only after NormalScreen,
        /// so its visibility means normal mode. Every state change, including minimizing, makes the
        /// player visible and activates this window.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            

            if (Btn_Normal_d.Visibility == System.Windows.Visibility. Visible)
                MyVlcPlayer.VlcNormalScreen();
            else
                MyVlcPlayer.VlcFullScreen();
            MyVlcPlayer.Visibility = Visibility.Visible;

            Activate();
        }

        /// <summary>
        /// Hovering over the header foreground shows both bars.
        /// </summary>
        private void GridHeaderForeg_MouseMove(object sender, MouseEventArgs e)
        {
            GridHeader.Visibility = Visibility.Visible;
            GridBottom.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Leaving the header hides both bars again.
        /// </summary>
        private void GridHeader_MouseLeave(object sender, MouseEventArgs e)
        {
            GridHeader.Visibility = Visibility.Hidden;
            GridBottom.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Moving over the background hides both bars, so they appear only while the header has the
        /// pointer.
        /// </summary>
        private void GridBackGround_MouseMove(object sender, MouseEventArgs e)
        {
            GridHeader.Visibility = Visibility.Hidden;
            GridBottom.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Closes the player and posts the close notice to the main-control window without waiting
        /// for it.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            MyVlcPlayer.Close();
            IntPtr hMainControl = FindWindow("AirplayMainControl", "AirplayMainControl");
            PostMessage(hMainControl, MSG_MAINCONTROLMIRACLOSE, UIntPtr.Zero, IntPtr.Zero);
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
        }

      

        /// <summary>
        /// Setting Topmost and then clearing it on both windows raises them above other windows
        /// without leaving either one always on top.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            MyVlcPlayer.Topmost = true;
            this.Topmost = true;
            MyVlcPlayer.Topmost = false;
            this.Topmost = false;
        }
    } // public partial class MainWindow : Window
    // End all
}
