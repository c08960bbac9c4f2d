/*
 * Works out which Windows version the process runs on and records a verdict as Result=1 or
 * Result=0 under section OS in result.ini, which sits in the executable's folder. The constructor
 * does all the work. It calls CheckOS, which maps Environment.OSVersion to a name and decides the
 * verdict. On Windows 8.1, CheckOS also calls TryStartMiraCast to start the Miracast display sink.
 * The constructor then requests exit and posts a quit message, so the minimized, taskbar-less form
 * is never left waiting for input. The native callback delegate is kept in a field for the life of
 * the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;


using MiracastLib;



namespace AsMira64
{
    public class WinForm : Form
    {
        #region data

        // maximum path length
        private const int _MAXPATH = 260;

        // ウィンドウメッセージ : 終了
        private const uint _WM_QUIT = 0x12;

        // INI セクション名
        private const string _SECTION_OS = "OS";

        // INI キー名
        private const string _KEY_RESULT = "Result";

        /// <summary>
        /// File name that must exist in the system folder before the Miracast library is started on
        /// Windows 8.1.
        /// </summary>
        private const string _cSTRMiraLibFileName = "WiFiDisplay.dll";


        /// <summary>
        /// Set in the constructor from the entry assembly's folder, so a folder X gives
        /// X\result.ini; CheckOS must not run before it is set, because CheckOS writes to this
        /// path.
        /// </summary>
        private string m_strResultIniPath
        {
            get;
            set;
        }

        /// <summary>
        /// Holds the delegate given to native code so the garbage collector cannot reclaim it while
        /// the library may still call back; a local variable alone would not keep it reachable
        /// after TryStartMiraCast returns.
        /// </summary>
        private MiracastLib.Class1.WFDDisplaySinkStartCallback m_miracastCallback = null;

        private System.ComponentModel.IContainer components = null;

        #endregion

        #region DllImport function

        // ini 取得
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            StringBuilder lpReturnedString,
            uint nSize,
            string lpFileName);

        // ini 書き込み
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(
            string lpApplicationName,
            string lpKeyName,
            string lpString,
            string lpFileName);

        // 終了通知送信
        [DllImport("user32.dll")]
        private static extern void PostQuitMessage(
            UInt32 Msg);        // 送信するメッセージ

        // デバッグメッセージ
        [DllImport("kernel32")]
        private static extern void OutputDebugString(
                string lpOutputstring);             // デバックウィンドウに表示する文字

        #endregion

        #region メソッド
        /// <summary>
        /// Callback handed to WFDDisplaySinkStart; it ignores all three pointers and always returns
        /// 0.
        /// </summary>
        private int OnSinkNotification(IntPtr Context, IntPtr ptrNotification, IntPtr ptrNotificationResult)
        {

            return 0;
        }


        /// <summary>
        /// MIracastLib初期化
        /// 失敗時はプロセスが固まってしまうため判断もここで行う
        /// </summary>
        /// <returns>true=start success</returns>
        public bool TryStartMiraCast()
        {
            try
            {
                long iRet;
                // Category 7 and subcategory 4 are passed unchanged to WFDDisplaySinkStart,
                // together with a null context pointer.
                UInt16 wDeviceCategory = 7;
                UInt16 wDeviceSubCategory = 4;
                bool bDisableAutoChannelSelection = false;

                // WFDDisplaySinkStart実行
                m_miracastCallback = new MiracastLib.Class1.WFDDisplaySinkStartCallback(OnSinkNotification);
                // Only a return value of 0 counts as success; any other value, or any managed
                // exception thrown by the call, makes the method return false.
                iRet = MiracastLib.Class1.WFDDisplaySinkStart(wDeviceCategory, wDeviceSubCategory, bDisableAutoChannelSelection, IntPtr.Zero, m_miracastCallback);
                if (iRet == 0)
                {
                    OutputDebugString("Miracast Library initialize OK");
                    return true;
                }
                else
                {
                    OutputDebugString("Miracast Library initialize Fail");
                    return false;
                }
            }
            catch (Exception)
            {
                OutputDebugString("Miracast Library exception");
                return false;
            }

        }

        public bool CheckOS()
        {
            bool bRet = false;

            // OS の字句情報を取得
            OperatingSystem osInfo = System.Environment.OSVersion;
            Version version = osInfo.Version;

            string strOsName = "";

            // On the 9x line only the minor number is checked: minor 0 gives 95, minor 10 gives 98
            // and minor 90 gives Me, while other minors leave the name empty.
            if (osInfo.Platform == PlatformID.Win32Windows)
            {
                // Windows 9.x系
                switch (version.Minor)
                {
                    case 0:
                        strOsName = "95";
                        break;
                    case 10:

                        if (version.Revision.ToString() == "2222A")
                        {
                            strOsName = "98SE";
                        }
                        else
                        {
                            strOsName = "98";
                        }
                        break;
                    case 90:
                        strOsName = "Me";
                        break;
                    default:
                        break;
                }
            }
            else if (osInfo.Platform == PlatformID.Win32NT)
            {
                // Windows NT系
                switch (version.Major)
                {
                    // NT versions are mapped by major and then minor number, so 6.1 gives 7, and
                    // 5.1 and 5.2 both give XP; only majors 6.3 and 10 can set bRet to true.
                    case 3:
                        strOsName = "NT 3.51";
                        break;
                    case 4:
                        strOsName = "NT 4.0";
                        break;
                    case 5:
                        if (version.Minor == 0)
                        {
                            strOsName = "2000";
                        }
                        else
                        {
                            strOsName = "XP";
                        }
                        break;
                    case 6:
                        if (version.Minor == 0)
                        {
                            strOsName = "Vista";
                        }
                        else if (version.Minor == 1)
                        {
                            strOsName = "7";
                        }
                        else if (version.Minor == 2)
                        {
                            strOsName = "8";
                        }else if (version.Minor == 3)
                        {
                            strOsName = "8.1";
                            //Tryの中に入れると致命的エラーになったためここで

                            //System32\WiFiDisplay.dllが存在しない場合はStart前にfalse返して終了
                            string strMiraLibPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\" + _cSTRMiraLibFileName;
                            // If WiFiDisplay.dll is missing from the system folder, break leaves
                            // bRet false, so Result=0 is written and TryStartMiraCast is never
                            // called.
                            if (!File.Exists(strMiraLibPath))
                            {
                                break;
                            }

                            // On 8.1 the verdict is whatever TryStartMiraCast returns, so a
                            // library start that fails or throws also gives Result=0.
                            bRet = TryStartMiraCast();
                        }
                        break;
                    case 10:
                        if (version.Minor >= 0)
                        {
                            strOsName = "10";
                        }

                        // Every NT 10.x version counts as supported without starting the Miracast
                        // library.
                        bRet = true;
                        break;

                    // A major version that is not listed leaves the name empty and bRet false.
                    default:
                        break;
                }
            }

            // パック情報
            if (strOsName != "")
            {
                // Builds a label such as "Windows 8.1, 64-bit", with the service pack string
                // inserted after the version when it is not empty.
                strOsName = "Windows " + strOsName;
                if (osInfo.ServicePack != "")
                {
                    strOsName = strOsName + " " + osInfo.ServicePack;
                }

                if (Environment.Is64BitOperatingSystem)
                {
                    strOsName += ", 64-bit";
                }
                else
                {
                    strOsName += ", 32-bit";
                }
            }

            // Result is rewritten on every call, so result.ini holds only this run's verdict;
            // WritePrivateProfileString creates the file and the section if they do not exist yet.
            if (bRet)
            {
                WritePrivateProfileString( _SECTION_OS, _KEY_RESULT, "1", m_strResultIniPath);
            }
            else
            {
                WritePrivateProfileString( _SECTION_OS, _KEY_RESULT, "0", m_strResultIniPath);
            }

            return bRet;
        }
        #endregion

        public WinForm()
        {
            InitializeComponent();

            m_strResultIniPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) +   "\\result.ini";
            // An exception is logged and the check counts as failed, so result.ini never keeps
            // what an earlier run left.
            try
            {
                CheckOS();
            }
            catch (Exception)
            {
                OutputDebugString("(AsMira64) Exception.");
                WritePrivateProfileString(_SECTION_OS, _KEY_RESULT, "0", m_strResultIniPath);
            }
            // The form is never meant to be used: Exit and the posted quit message end the message
            // loop that Program starts with this form.
            Application.Exit();
            // PostQuitMessage marks this thread's queue for quitting, and GetMessage reports
            // WM_QUIT once Application.Run starts pumping, even though Run has not been called
            // yet.
            PostQuitMessage(_WM_QUIT);
        }

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージド リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on explicit disposal, not when called from a
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region コンポーネント デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // WinForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(97, 67);
            this.Cursor = System.Windows.Forms.Cursors.Hand;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WinForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Form";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.ResumeLayout(false);

        }

        #endregion
    }
}
