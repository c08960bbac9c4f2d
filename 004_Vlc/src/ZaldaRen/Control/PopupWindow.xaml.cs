/*
 * A topmost accept/cancel dialog that closes itself after 30 seconds. ShowPopupMessageBox blocks
 * in ShowDialog and returns true only when Accept was clicked. Cancel, the timeout or any other
 * close yields false.
 */
using System;
using System.Net.Sockets;

using System.Windows;
using System.Windows.Controls;
using System.Threading;
using Vlc.DotNet.Wpf.Samples;


namespace ZaldaRen.Control
{
    /// <summary>
    /// Interaction logic for PopupWindow.xaml
    /// </summary>
    public partial class PopupWindow : Window
    {
        bool m_bAccepted = false;

        System.Timers.Timer m_Timer;

        public PopupWindow()
        {
            InitializeComponent();

            this.ShowInTaskbar = false;
            this.Topmost = true;

            // The one-shot timer starts here in the constructor, so the 30 seconds count from
            // construction, not from when the dialog is shown.
            m_Timer = new System.Timers.Timer(30000);
            m_Timer.Enabled = true;
            m_Timer.AutoReset = false;    // One time

            m_Timer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);

            m_Timer.Start();

            // Language
            Multi_Language.IniInitial();
            // IniInitial's result is ignored, and Translate falls back to the English key text
            // when no language file was found.
            TextMain.Text = Multi_Language.Translate("You received a Miracast streaming request.");
            TextCancel.Text = Multi_Language.Translate("Cancel");
            TextAccept.Text = Multi_Language.Translate("Accept");
        }

        protected void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Action action = () =>
            {
                this.Close();
            };

            // Elapsed fires on a thread-pool thread, so Close is marshalled to the window's
            // dispatcher thread.
            this.Dispatcher.Invoke(action, null);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        public void SetPopupMsg(string msg)
        {
            TextMain.Text = msg;
        }

        public bool ShowPopupMessageBox()
        {
            m_bAccepted = false;

            this.ShowDialog();

            return m_bAccepted;
        }

        private void BtnAccept_Click(object sender, RoutedEventArgs e)
        {
            m_bAccepted = true;
            this.Close();
        }
    }
}
