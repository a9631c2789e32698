using System;
using System.Windows.Forms;

namespace UpdateFirmware
{
    static class Program
    {
        /// <summary>
        /// "-package &lt;outputFolder&gt; &lt;baseMapPath&gt; &lt;basePath&gt; &lt;filesFolder&gt;" builds the
        /// firmware packages and exits without a window. Any other command line opens the main
        /// window.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 5 && args[0].Equals("-package", StringComparison.OrdinalIgnoreCase))
            {
                AirBarFirmware.CreatePackages(args[1], args[2], args[3], args[4]);
                return;
            }

            ApplicationArguments.Read(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
