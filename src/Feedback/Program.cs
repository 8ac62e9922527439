using System;
using System.Net;
using System.IO;
using System.Windows.Forms;
using Licensing;

namespace Feedback {
    static class Program {
        [STAThread]
        static void Main(string[] args){
            // Set process-wide before any form or import code runs, so every later HTTP request
            // uses TLS 1.2 and up to 32 concurrent connections per host.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit=32;
            if(args.Length>0){
                // Any command-line argument skips the UI; only exactly four arguments starting
                // with the restore flag reach ImportRecord, and anything else exits with code 2.
                Environment.ExitCode=args.Length==4&&args[0]=="--sign-restore-device-record"?RestoreImporter.ImportRecord(args[1],args[2],args[3]):2;
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try{
                Application.Run(new MainForm());
            }
            catch(Exception ex){
                // A startup or runtime exception writes a failure report into the local tasks.json
                // path, then shows a message box.
                ErrorReporter.WriteFailureReport(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WangpanClient","tasks.json"),"",ex);
                MessageBox.Show("程序暂时无法启动，请关闭后重新打开，并检查本地数据目录权限。","盘速速");
            }
        }
    }
}
