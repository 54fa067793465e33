/*
 * Shows the progress and the result of one test run, identified by a test ID, in a window with two
 * tabs whose headers are hidden, so only the code switches between them. A five-second
 * DispatcherTimer polls TempDaten for three values keyed by the module option prefix and the test
 * ID: articles in total, articles processed and images found. Until images-found can be read, only
 * the two counters refresh. Once it appears, the status text is built, the second tab is shown and
 * polling stops.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BilderConnector.BCSettings;
using BilderConnector.BCTools;
using Dapper;
using Npgsql;
using brideTor;

namespace BilderConnector.HauptDialog
{
    /// <summary>
    /// Interaktionslogik für QuelleTest.xaml
    /// </summary>
    public partial class QuelleTest : Window
    {
        /// <summary>
        /// Second key for every TempDaten read; it is stored before InitializeComponent and never
        /// changed afterwards.
        /// </summary>
        private string TestId { get; set; }
        /// <summary>
        /// Der DispatcherTimer, der in regelmäßigen Abständen die Funktion UpdateGUI aufruft, um den Ladevorgang im GUI darzustellen
        /// </summary>
        private readonly DispatcherTimer timerWorker = new DispatcherTimer();

        public QuelleTest(string testId)
        {
            TestId = testId;
            InitializeComponent();
            // Collapsing the tab items hides their headers, so the SelectedIndex set here and in
            // UpdateGUI alone decides which content is visible.
            tabitem1.Visibility = Visibility.Collapsed;
            tabitem2.Visibility = Visibility.Collapsed;
            tab.SelectedIndex = 0;

            timerWorker.Tick += DispatcherTimer_Tick;
            timerWorker.Interval = new TimeSpan(0, 0, 5);
            timerWorker.Start();
            // Stops polling when the window closes, so no further ticks update a closed window.
            Closed += (sender, e) => timerWorker.Stop();
        }
        
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            UpdateGUI();
        }

        private void UpdateGUI()
        {
            var bilderGefunden = TempDaten.LeseDaten($"{Settings.ModulKennungOptionen}.Testlauf.bilder_gefunden", TestId);
            // The two counters fall back to "0" before any progress exists; images-found is read
            // without a default and tested against null below to tell whether the run has
            // finished.
            var artikelGesamt = TempDaten.LeseDaten($"{Settings.ModulKennungOptionen}.Testlauf.artikel_gesamt", TestId, "0");
            var artikelFortschritt = TempDaten.LeseDaten($"{Settings.ModulKennungOptionen}.Testlauf.artikel_fortschritt", TestId, "0");

            artikel_gesamt_text.Text = artikelGesamt;
            artikel_fortschritt_text.Text = artikelFortschritt;
            
            if (bilderGefunden != null)
            {
                text_status.Text = "Der Testlauf wurde beendet.\n\n";

                // For example "0" gives the no-images text, while "5" gives "Es wurden 5 Bilder
                // gefunden.".
                if (Convert.ToInt32(bilderGefunden) == 0)
                {                    
                    text_status.Text += "Leider wurden dabei keine Bilder gefunden.";
                }
                else
                {
                    text_status.Text += "Es wurden " + bilderGefunden + " Bilder gefunden.";
                }
                tab.SelectedIndex = 1;
                // Stopped once the result is shown, so polling ends; otherwise it keeps polling
                // every 5 seconds until the window is closed.
                timerWorker.Stop();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
