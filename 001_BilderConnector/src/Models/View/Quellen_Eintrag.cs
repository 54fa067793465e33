/*
 * Builds the rows of a source overview: one Quellen_Eintrag per bic.Quelle record, carrying the
 * source ID, the supplier's name and an icon path for the active flag. Each access to QuellenListe
 * reads all sources again and looks up each supplier separately, then returns a new collection
 * sorted by supplier name.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using BilderConnector.Models.bic;
using Npgsql;
using brideTor;
using brideTor.Models.Std;
using Dapper;
using System.Linq;

namespace BilderConnector.Models.View
{
    internal class Quellen_Eintrag
    {
        /// <summary>
        /// Holds an image resource path, not the text that was assigned to Aktiv.
        /// </summary>
        private string bild;

        public long Id { get; set; }
        public string Lieferant { get; set; }

        /// <summary>
        /// Setting "aktiv" stores the checkmark icon path and any other value stores the delete
        /// icon path; reading returns that path, so a bound image shows the state.
        /// </summary>
        public string Aktiv
        {
            get => bild;
            set
            {
                if (value == "aktiv") bild = "/BilderConnector;component/Resources/icons8_Checkmark_16px.png";
                else bild = "/BilderConnector;component/Resources/icons8_Delete_16px.png";
            }
        }
    }

    internal class Quellen_Liste : INotifyPropertyChanged
    {
        NpgsqlConnection connection = new NpgsqlConnection(DB.ConnectionString);

        public ObservableCollection<Quellen_Eintrag> QuellenListe
        {
            get
            {
                var quellen = connection.GetList<BilderConnector.Models.bic.Quelle>();
                ObservableCollection<Quellen_Eintrag> liste = new ObservableCollection<Quellen_Eintrag>();

                foreach (var eintrag in quellen)
                {
                    // An exception for a single source drops only that row; the loop continues
                    // with the next source.
                    try
                    {
                        Quellen_Eintrag quellen_Eintrag = new Quellen_Eintrag();
                        var lieferant = connection.Get<Lieferant>(eintrag.Lieferant);

                        if (lieferant == null)
                        {
                            // Placeholder text when no supplier is found for the stored ID, so the
                            // source still appears in the list.
                            quellen_Eintrag.Lieferant = "?????";
                        }
                        else
                        {
                            quellen_Eintrag.Lieferant = lieferant.Name;
                        }
                        
                        quellen_Eintrag.Id = eintrag.Id;
                        // The stored int flag becomes the text the Aktiv setter expects: 1 yields
                        // "aktiv" and every other value yields "inaktiv".
                        quellen_Eintrag.Aktiv = eintrag.Aktiv == 1 ? "aktiv" : "inaktiv";

                        liste.Add(quellen_Eintrag);
                    }
                    catch { }
                }

                // Sorting happens after the loop, so rows with the "?????" placeholder are sorted
                // by that text among the real names.
                liste = new ObservableCollection<Quellen_Eintrag>(liste.OrderBy(x => x.Lieferant));
                
                return liste;
            }
        }
        
        void Quelle_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
          
        }

        #region UpdateGUIEventHandler

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
