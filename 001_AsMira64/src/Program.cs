/*
 * Sets up visual styles and GDI text rendering, then constructs WinForm, whose constructor does
 * all the work, and runs its message loop.
 */
using System;
using System.Windows.Forms;

namespace AsMira64
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new WinForm());
        }
    }
}
