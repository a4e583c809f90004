using System;
using System.Linq;
using System.Windows.Forms;
using ExcelSplitter.App;
using ExcelSplitter.Forms;

namespace ExcelSplitter
{
    public static class Program
    {
        /// <summary>
        /// --selftest runs the command-line self-test and returns its exit code; otherwise the
        /// settings and language are loaded, the version gate is asked, the install report starts
        /// in the background and the main window runs.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Contains("--selftest"))
            {
                SelfTest.Run();
                return Environment.ExitCode;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            AppSettings.Load();
            // 先定语言，默认输出目录的名称才会用上它
            Lang.Set(AppSettings.Current.LangCode);
            AppSettings.Current.EnsureDefaults();

            InstallReport.Config config = InstallReport.Config.Load();
            if (!VersionGate.Enforce(config)) return 1;
            InstallReport.StartBackground(config);

            Application.Run(new MainForm());
            return 0;
        }
    }
}
