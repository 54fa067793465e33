/*
 * Supplies a source editing form with option lists and with the current values of one bic.Quelle
 * record. Setting Daten loads the record by its ID through the connection held by the instance.
 * Until then, or when nothing is loaded, each getter returns a fixed default instead of failing.
 * The list properties build a fresh array of key/label pairs on every read: suppliers come from
 * the database sorted by name, and the other lists are fixed, their keys being the values kept in
 * the record fields that the matching Aktuell getters return.
 */
using Dapper;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BilderConnector.Models.bic;
using Npgsql;
using brideTor;
using brideTor.Models.Std;

namespace BilderConnector.Models.View
{
    class Quelle
    {
        /// <summary>
        /// One connection per instance, shared by LieferantenListe and the Daten setter.
        /// </summary>
        NpgsqlConnection connection = new NpgsqlConnection(DB.ConnectionString);
        /// <summary>
        /// The loaded record; it stays null until Daten is set, and every getter below checks it
        /// before reading a field.
        /// </summary>
        private BilderConnector.Models.bic.Quelle quelle;

        public KeyValuePair<long, string>[] LieferantenListe
        {
            get
            {
                // Each read queries the database again, passing the clause "order by name" so the
                // suppliers arrive sorted by name.
                var lieferantenListe = connection.GetList<Lieferant>("order by name");

                // Pairs map supplier Id to Name, so a list can display the name while its selected
                // value matches AktuellerLieferant.
                List<KeyValuePair<long, string>> list = new List<KeyValuePair<long, string>>();

                foreach (var lieferant in lieferantenListe)
                {
                    list.Add(new KeyValuePair<long, string>(lieferant.Id, lieferant.Name));
                }

                return list.ToArray();
            }
        }


        /// <summary>
        /// Day counts from 1 to 5; the key is the number of days stored in ImportInterval, which
        /// the importer adds to the current time to set naechster_import.
        /// </summary>
        public KeyValuePair<int, string>[] IntervalListe
        {
            get
            {
                List<KeyValuePair<int, string>> list = new List<KeyValuePair<int, string>>
                {
                    new KeyValuePair<int, string>(1, "1 Tag"),
                    new KeyValuePair<int, string>(2, "2 Tage"),
                    new KeyValuePair<int, string>(3, "3 Tage"),
                    new KeyValuePair<int, string>(4, "4 Tage"),
                    new KeyValuePair<int, string>(5, "5 Tage")                    
                };

                return list.ToArray();
            }
        }


        /// <summary>
        /// Same 1 to 5 day choices, keyed to ImportIntervalOhneBild, which the importer uses to set
        /// naechster_import_ohne_bild.
        /// </summary>
        public KeyValuePair<int, string>[] IntervalListeOhneBild
        {
            get
            {
                List<KeyValuePair<int, string>> list = new List<KeyValuePair<int, string>>
                {
                    new KeyValuePair<int, string>(1, "1 Tag"),
                    new KeyValuePair<int, string>(2, "2 Tage"),
                    new KeyValuePair<int, string>(3, "3 Tage"),
                    new KeyValuePair<int, string>(4, "4 Tage"),
                    new KeyValuePair<int, string>(5, "5 Tage")
                };

                return list.ToArray();
            }
        }
        /// <summary>
        /// Pause lengths in seconds, keyed to the stored ImportUnterbrechung; 0 means no pause, and
        /// only the listed values 0 to 5, 10 and 20 can be picked.
        /// </summary>
        public KeyValuePair<int, string>[] ImportUnterbrechung
        {
            get
            {
                List<KeyValuePair<int, string>> list = new List<KeyValuePair<int, string>>
                {
                    new KeyValuePair<int, string>(0, "Keine Unterbrechung"),
                    new KeyValuePair<int, string>(1, "1 Sekunde"),
                    new KeyValuePair<int, string>(2, "2 Sekunden"),
                    new KeyValuePair<int, string>(3, "3 Sekunden"),
                    new KeyValuePair<int, string>(4, "4 Sekunden"),
                    new KeyValuePair<int, string>(5, "5 Sekunden"),
                    new KeyValuePair<int, string>(10, "10 Sekunden"),
                    new KeyValuePair<int, string>(20, "20 Sekunden")
                };

                return list.ToArray();
            }
        }

        /// <summary>
        /// Keys are the strings stored in Verbindungsmethode; the importer skips a "direkt" source
        /// whose URL is empty.
        /// </summary>
        public KeyValuePair<string, string>[] VerbindungsmethodenListe
        {
            get
            {
                List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("url", "Bilder auf Website"),
                    new KeyValuePair<string, string>("direkt", "Bild aus URL")
                };

                return list.ToArray();
            }
        }

        /// <summary>
        /// Keys 0 to 3 are the BilderStruktur codes; each label shows the naming pattern of four
        /// images, with 0 as the default.
        /// </summary>
        public KeyValuePair<int, string>[] BilderStrukturListe
        {
            get
            {
                List<KeyValuePair<int, string>> list = new List<KeyValuePair<int, string>>
                {
                    //Defaultwert
                    new KeyValuePair<int, string>(0, "bild1_a, bild2_b, bild3_c, bild4_d"),
                    new KeyValuePair<int, string>(1, "bild1 bild2_a, bild3_b, bild4_c"),
                    new KeyValuePair<int, string>(2, "bild1_1 bild2_2, bild3_3, bild4_4"),
                    new KeyValuePair<int, string>(3, "bild1 bild2_1, bild3_2, bild4_3"),
                };

                return list.ToArray();
            }
        }
        /// <summary>
        /// Returns 0 without a record, matching the default entry of BilderStrukturListe.
        /// </summary>
        public int AktuelleBilderStruktur
        {
            get
            {
                if (quelle != null)
                {
                    return quelle.BilderStruktur;
                }

                return 0;
            }
        }
        /// <summary>
        /// Write-only: assigning a source ID loads that row at once, and the getters then read from
        /// it; if Get returns null, they fall back to their defaults.
        /// </summary>
        public long Daten
        {
            set
            {
                quelle = connection.Get<BilderConnector.Models.bic.Quelle>(value);
            }
        }
        /// <summary>
        /// Without a record the text is empty; a loaded record passes its URL through as stored.
        /// </summary>
        public string Url
        {
            get
            {
                string result = "";

                if (quelle != null)
                {
                    result = quelle.URL;
                }

                return result;
            }
        }

        public string Selektor
        {
            get
            {
                string result = "";

                if (quelle != null)
                {
                    result = quelle.Selektor;
                }

                return result;
            }
        }

        public string Attribut
        {
            get
            {
                string result = "";

                if (quelle != null)
                {
                    result = quelle.Attribut;
                }
                return result;
            }
        }
        public string Serveradresse
        {
            get
            {
                string result = "";

                if (quelle != null)
                {
                    result = quelle.Serveradresse;
                }

                return result;
            }
        }
        /// <summary>
        /// 22 is returned both without a record and when the stored port is 0; for example, a saved
        /// port of 0 shows as 22, while 2222 is kept.
        /// </summary>
        public int Port
        {
            get
            {
                int result = 22;

                if (quelle != null)
                {
                    result = quelle.Port;

                    if (quelle.Port == 0)
                    {
                        result = 22;
                    }
                }

                return result;
            }
        }
        /// <summary>
        /// Defaults to 5 days without a record, the last entry of IntervalListe.
        /// </summary>
        public int AktuellerInterval
        {
            get
            {
                if (quelle != null)
                {
                    return quelle.ImportInterval;
                }

                return 5;
            }
        }
        /// <summary>
        /// Defaults to 1 day without a record, the first entry of IntervalListeOhneBild.
        /// </summary>
        public int AktuellerImportIntervalOhneBild
        {
            get
            {
                if (quelle != null)
                {
                    return quelle.ImportIntervalOhneBild;
                }

                return 1;
            }
        }
        public int AktuelleImportUnterbrechung
        {
            get
            {
                if (quelle != null)
                {
                    return quelle.ImportUnterbrechung;
                }

                return 0;
            }
        }
        /// <summary>
        /// Returns 0 without a record, so no entry of LieferantenListe matches unless a supplier
        /// has Id 0.
        /// </summary>
        public long AktuellerLieferant
        {
            get
            {
                long result = 0;
                if (quelle != null)
                {
                    result = quelle.Lieferant;
                }

                return result;
            }
        }

        /// <summary>
        /// Without a record "direkt" is preselected; a loaded record passes its value through as
        /// stored.
        /// </summary>
        public string AktuelleVerbindungsmethode
        {
            get
            {
                string result = "direkt";
                if (quelle != null)
                {
                    result = quelle.Verbindungsmethode;
                }

                return result;
            }
        }
    }
}
