/*
 * Runs the checker as an embedded main form inside a Windows Forms message loop. The API base URL
 * comes from the LzApiBaseUrl app setting, and the storage root is the first command-line
 * argument, or null when none is given.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using JALNENIA.Prohibited.Check;
using JALNENIA.Prohibited.Check.Forms;

namespace EmbeddedHost
{
    /// <summary>
    /// Example host: opens the checker as an embedded module. Usage: EmbeddedHost.exe [StorageRoot]
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Both calls must run before the first window is created, because
            // SetCompatibleTextRenderingDefault throws once any control exists.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(MainForm.CreateEmbedded(new ModuleOptions
            {
                BrandId = "DEMO",
                ApiBaseUrl = ConfigurationManager.AppSettings["LzApiBaseUrl"],
                StorageRoot = args.Length > 0 ? args[0] : null
            }));
        }
    }
}
