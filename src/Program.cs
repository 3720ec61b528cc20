/*
 * Starts the application by passing the first command-line argument, or an empty string when none
 * is given, to the main form as the configuration path.
 */
using System;
using System.Windows.Forms;

namespace TaldaLio.NDiagnostics
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
			string filename = string.Empty;

			if (args.Length > 0)
			{
				filename = args[0];
			}

			Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Main(filename));
        }
    }
}
