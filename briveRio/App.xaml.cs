/*
 * Enables Windows Forms visual styles at startup and registers a last-chance handler for
 * exceptions that nothing else catches in the current AppDomain. The handler writes a plain-text
 * crash report to the user's desktop with the entry assembly's name and version, the time, OS,
 * machine name, CLR version and the exception, and swallows any error raised while writing it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace briveRio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static readonly string s_entryAssemblyName = Assembly.GetEntryAssembly().GetName().Name;
        private static readonly Version s_entryAssemblyVersion = Assembly.GetEntryAssembly().GetName().Version;

        protected override void OnStartup(StartupEventArgs e)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            // Registered before base.OnStartup so that exceptions thrown by Startup event
            // handlers, which run inside base.OnStartup, also reach the crash log.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            base.OnStartup(e);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                DateTime now = DateTime.Now;
                string logContent = String.Format("briveRio: {0} v{1}\r\nDate: {2}\r\nOS: {3}\r\nMachine Name: {4}\r\nCLR: {5}\r\nException:\r\n{6}",
                    s_entryAssemblyName, s_entryAssemblyVersion, now.ToString("yyy-MM-dd HH:mm:ss"),
                    Environment.OSVersion, Environment.MachineName, Environment.Version.ToString(),
                    e.ExceptionObject);
                string desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Minutes use "HH-mm" with a dash because colons are not allowed in Windows file
                // names; File.WriteAllText replaces an existing file, so two crashes in the same
                // minute keep only the later report.
                string file = String.Format(@"{0}\briveRioCrash.{1}.log", desktopFolder, now.ToString("yyyy-MM-dd HH-mm"));
                File.WriteAllText(file, logContent);
            }
            catch
            {
                // We've already lost; don't let the app crash *again*
            }
        }
    }
}
