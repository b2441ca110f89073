/*
 * Starts the Windows Forms application with Form1 as its main window, unless a process with the
 * same name is already running.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace IP_AcceptServer
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The count includes this process, so more than one means another copy is running.
            if(Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                MessageBox.Show("程序正在运行中!");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
