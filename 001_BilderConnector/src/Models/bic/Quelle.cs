/*
 * Maps rows of table bic.quellen to a class through Dapper attributes: each property names its
 * column, Id is the key, and the two timestamps are marked read-only. String setters pass each
 * value through StringExtensions.MaxStr with a per-column limit before storing it. The interval
 * fields count days and the pause field counts seconds, as the option lists in the view model
 * show.
 */
using System;
using Dapper;
using brideTor;

namespace BilderConnector.Models.bic
{
    [Table("quellen", Schema = "bic")]
    public class Quelle
    {
        private string verbindungsmethode;
        [Column("id")]
        [Key]
        public long Id { get; set; }

        [Column("erstellt_am")]
        [ReadOnly(true)]
        public DateTime ErstelltAm { get; set; }

        [Column("geaendert_am")]
        [ReadOnly(true)]
        public DateTime GeaendertAm { get; set; }

        [Column("lieferant")]
        public long Lieferant { get; set; }

        [Column("verbindungsmethode")]
        public string Verbindungsmethode
        {
            get { return verbindungsmethode;}
            set
            {
                // Limit of 10, which the keys "url" and "direkt" both stay within.
                verbindungsmethode = StringExtensions.MaxStr(value, 10);
            }
        }

        private string url;
        [Column("url")]
        public string URL
        {
            get { return url; }
            set
            {
                url = StringExtensions.MaxStr(value, 500);
            }
        }

        private string selektor;
        [Column("selektor")]
        public string Selektor
        {
            get { return selektor; }
            set
            {
                selektor = StringExtensions.MaxStr(value, 100);
            }
        }

        private string attribut;
        [Column("attribut")]
        public string Attribut { get { return attribut; }
            set
            {
                attribut = StringExtensions.MaxStr(value, 50);
            }
        }

        private string serveradresse;
        [Column("serveradresse")]
        public string Serveradresse { get { return serveradresse; }
            set
            {
                serveradresse = StringExtensions.MaxStr(value, 100);
            }
        }

        [Column("port")]
        public int Port { get; set; }

        private string ordner;
        [Column("ordner")]
        public string Ordner { get { return ordner; }
            set
            {
                ordner = StringExtensions.MaxStr(value, 1000);
            }
        }

        /// <summary>
        /// The importer selects only rows with aktiv = 1, and the overview shows 1 as active.
        /// </summary>
        [Column("aktiv")]
        public int Aktiv { get; set; }

        /// <summary>
        /// Days added to the current time for naechster_import after a run with the first
        /// HoleBilder argument true.
        /// </summary>
        [Column("import_interval")]
        public int ImportInterval { get; set; }

        /// <summary>
        /// When null, the importer treats the source as due for a run with the first HoleBilder
        /// argument true on its next pass; afterwards the update statement sets it.
        /// </summary>
        [Column("naechster_import")]
        public DateTime? NaechsterImport { get; set; }

        [Column("import_interval_ohne_bild")]
        public int ImportIntervalOhneBild { get; set; }

        [Column("naechster_import_ohne_bild")]
        public DateTime? NaechsterImportOhneBild { get; set; }

        [Column("import_unterbrechung")]
        public int ImportUnterbrechung { get; set; }

        /*
         * 0 = bild1_a, bild2_b, bild3_c, bild4_d
         * 1 = bild1 bild2_a, bild3_b, bild4_c
         * 2 = bild1_1 bild2_2, bild3_3, bild4_4
         * 3 = bild1 bild2_1, bild3_2, bild4_3
         */
        [Column("bilder_struktur")]
        public int BilderStruktur { get; set; }

        /// <summary>
        /// The importer only reads sources whose id_computer equals AktComputer.Id, so a null value
        /// is never selected.
        /// </summary>
        [Column("id_computer")]
        public int? ComputerId { get; set; }
    }
}
