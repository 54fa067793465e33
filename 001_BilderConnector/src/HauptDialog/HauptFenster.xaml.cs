/*
 * Main window of the module. It loads the two settings into text boxes and binds a Quellen_Liste
 * as DataContext. The save button writes the boxes back through Settings. New and edit open
 * QuelleDialog and refresh the list when the dialog is confirmed. A test run starts the selected
 * source on a worker thread while a QuelleTest dialog is shown modally. Settings and source rows
 * live in the database, so each step reads or writes there directly.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BilderConnector.BCSettings;
using BilderConnector.Models.View;
using Npgsql;
using brideTor;

namespace BilderConnector.HauptDialog
{
    /// <summary>
    /// Interaktionslogik für HauptFenster.xaml: settings and source list, and the Info tab.
    /// </summary>
    public partial class HauptFenster : Window
    {
        public HauptFenster()
        {
            InitializeComponent();
            // Each of these reads is a query on y42.optionen; a folder never set shows as empty
            // text.
            bilderOrdner.Text = Settings.BilderOrdner;
            empfaenger.Text = Settings.EmpfaengerBenachrichtigungen;
            DataContext = new Quellen_Liste();
        }

        private void Speichern_Click(object sender, RoutedEventArgs e)
        {
            // The text is stored as it stands, empty text included, with one upsert per setting.
            Settings.BilderOrdner = bilderOrdner.Text;
            Settings.EmpfaengerBenachrichtigungen = empfaenger.Text;
        }

        private void Neu_Click(object sender, RoutedEventArgs e)
        {
            ZeigeQuelle(null);
        }

        private void Bearbeiten_Click(object sender, RoutedEventArgs e)
        {
            // Without a selected row the click does nothing.
            if (quellenListe.SelectedItem is Quellen_Eintrag eintrag)
            {
                ZeigeQuelle(eintrag.Id);
            }
        }

        private void ZeigeQuelle(long? id)
        {
            // QuellenListe reads the database on every get, so updating the binding reloads it.
            if (new QuelleDialog(id) { Owner = this }.ShowDialog() == true)
            {
                quellenListe.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateTarget();
            }
        }

        /// <summary>
        /// Runs the selected source in the background under a new test id; QuelleTest follows it.
        /// </summary>
        private void Testlauf_Click(object sender, RoutedEventArgs e)
        {
            if (!(quellenListe.SelectedItem is Quellen_Eintrag eintrag))
            {
                return;
            }

            // A new id for each click keys the progress values this run writes, apart from any
            // earlier run.
            string testlaufId = Guid.NewGuid().ToString();
            // The id is taken into a local, so the background lambda uses only this value and not
            // the list item.
            long id = eintrag.Id;
            Task.Run(() =>
            {
                using (var connection = new NpgsqlConnection(DB.ConnectionString))
                {
                    connection.Open();
                    using (var command = new NpgsqlCommand("SELECT * FROM bic.quellen WHERE id = @id", connection))
                    {
                        command.Parameters.AddWithValue("@id", id);
                        using (var quelle = command.ExecuteReader())
                        {
                            if (quelle.Read())
                            {
                                // The reader stands on the source row and the connection stays
                                // open while HoleBilder reads from it.
                                new BilderImport.BilderImport().HoleBilder(true, quelle, testlaufId);
                            }
                        }
                    }
                }
            });
            // The dialog opens right after the task is queued, so the dialog and the import run at
            // the same time; the dialog gets only the run id, not the task.
            new QuelleTest(testlaufId) { Owner = this }.ShowDialog();
        }
    }
}
