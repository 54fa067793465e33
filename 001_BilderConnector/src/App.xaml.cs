using System.Windows;
using BilderConnector.BCTools;
using BilderConnector.HauptDialog;
using BilderConnector.Worker;

namespace BilderConnector
{
    /// <summary>
    /// Starts the module: heartbeat, migration of old rows, the background import and the main dialog.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Kept for the program's life, so its timer goes on importing.
        /// </summary>
        private ImportiereBilder importiereBilder;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            ModulHandling.InitialisiereModul();

            var bilderImport = new BilderImport.BilderImport();
            bilderImport.MigriereQuellen();
            bilderImport.MigriereBilder();

            importiereBilder = new ImportiereBilder();
            new HauptFenster().Show();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            ModulHandling.BeendeModul();
        }
    }
}
