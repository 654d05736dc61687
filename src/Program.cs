using System;
using System.Threading;
using System.Windows.Forms;
using IxviRo.Updates;

namespace IxviRo
{
    static class Program
    {
        private static string appGuid = "c0a76b5a-12ab-45c5-b9d9-d693faa6e7b1";
        public static SynchronizationContext UiContext;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Relaunched copy used to overwrite the app files locked by the running
            // process; performs the update, relaunches the app and exits.
            if (args.Length > 0 && args[0] == "--apply-update")
            {
                // Runs the updater and returns its exit code before the single-instance mutex is
                // taken, so it does not collide with the instance it is replacing.
                return UpdateApplier.Run(args);
            }

            using (Mutex mutex = new Mutex(false, "Global\\" + appGuid))
            {
                // Global mutex with a zero timeout gives one instance per machine across sessions;
                // a second copy exits at once.
                if (!mutex.WaitOne(0, false))
                {
                    MessageBox.Show("Instance already running");
                    return 0;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ApplicationExit += new EventHandler(Application_ApplicationExit);

                // Captured on the UI thread for the background update checker.
                UiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

                Application.Run(new frmMain(false));
            }
            return 0;
        }

        static void Application_ApplicationExit(object sender, EventArgs e)
        {
            Logger.Debug($"Application exit");
        }

    }
}
