/*
 * With any arguments it runs headless and only sets an exit code; otherwise it shows the main
 * window, and a failure is logged and reported in a message box.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using App.Sharing;

namespace App.Media
{
    internal static class Launcher
    {
        [STAThread]
        private static void Main(string[] arguments)
        {
            // These network settings are applied before either mode runs.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 32;
            if (arguments.Length > 0)
            {
                // Exactly four arguments beginning with --sign-restore-device-record run the
                // restore; any other argument list exits with code 2.
                Environment.ExitCode = arguments.Length == 4 && arguments[0] == "--sign-restore-device-record" ? RestoreRunner.RunRestore(arguments[1], arguments[2], arguments[3]) : 2;
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try { Application.Run(new MainForm()); }
            catch (Exception exception)
            {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                ErrorLogger.Exception(Path.Combine(root, "WangpanClient", "tasks.json"), "", exception);
                MessageBox.Show("程序暂时无法启动，请关闭后重新打开，并检查本地数据目录权限。", "盘速速");
            }
        }
    }
}
