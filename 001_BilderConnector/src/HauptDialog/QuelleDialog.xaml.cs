/*
 * Dialog for one row of bic.quellen. The constructor fills a view model, which gets the id when
 * one is given. Speichern copies the controls into a Models.bic.Quelle and inserts or updates it
 * through the SimpleCRUD extensions. It then sets DialogResult to true, so HauptFenster reloads
 * its list.
 */
using System.Windows;
using Dapper;
using Npgsql;
using brideTor;

namespace BilderConnector.HauptDialog
{
    /// <summary>
    /// Interaktionslogik für QuelleDialog.xaml: edits a source (id given) or creates one (no id).
    /// </summary>
    public partial class QuelleDialog : Window
    {
        private readonly long? id;

        public QuelleDialog(long? id)
        {
            this.id = id;
            InitializeComponent();
            var quelle = new Models.View.Quelle();
            if (id != null)
            {
                // Only an existing source hands its id to the view model's Daten; a new one keeps
                // the model as constructed.
                quelle.Daten = id.Value;
            }
            DataContext = quelle;
        }

        private void Speichern_Click(object sender, RoutedEventArgs e)
        {
            // Supplier and connection method are required: without either one the dialog stays
            // open and nothing is written.
            if (lieferant.SelectedValue == null || verbindungsmethode.SelectedValue == null)
            {
                MessageBox.Show("Bitte wählen Sie einen Lieferanten und eine Verbindungsmethode.", Title);
                return;
            }

            using (var connection = new NpgsqlConnection(DB.ConnectionString))
            {
                // An edited source keeps its other columns; a new one starts active on this computer.
                var quelle = id == null ? new Models.bic.Quelle { Aktiv = 1, ComputerId = AktComputer.Id } : connection.Get<Models.bic.Quelle>(id.Value);
                quelle.Lieferant = (long)lieferant.SelectedValue;
                quelle.Verbindungsmethode = (string)verbindungsmethode.SelectedValue;
                quelle.URL = url.Text;
                quelle.Selektor = selektor.Text;
                quelle.Attribut = attribut.Text;
                quelle.ImportInterval = (int)interval.SelectedValue;
                quelle.ImportIntervalOhneBild = (int)intervalOhneBild.SelectedValue;
                quelle.ImportUnterbrechung = (int)unterbrechung.SelectedValue;
                quelle.BilderStruktur = (int)bilderStruktur.SelectedValue;

                // Insert lets the database assign the key. Update writes every writable column of
                // the row with this Id, so columns read by Get and not set here are written back
                // unchanged.
                if (id == null)
                {
                    connection.Insert(quelle);
                }
                else
                {
                    connection.Update(quelle);
                }
            }
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true to the
            // caller.
            DialogResult = true;
        }
    }
}
