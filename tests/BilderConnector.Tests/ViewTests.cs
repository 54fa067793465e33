/*
 * Tests run against the shared test database, which is emptied before each test. Rows are inserted
 * through TestDatenbank helpers or raw SQL. The view models then read those rows: Quellen_Liste on
 * construction, and Quelle once Daten is set. A module start writes into y42.modul_ping, which the
 * last test reads.
 */
using System.Linq;
using BilderConnector.BCSettings;
using BilderConnector.BCTools;
using BilderConnector.Models.View;
using brideTor;
using Xunit;

namespace BilderConnector.Tests
{
    /// <summary>
    /// The code under the screens: source list, source dialog model and the module start.
    /// </summary>
    public class ViewTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so clearing the database here gives each
        /// test empty tables.
        /// </summary>
        public ViewTests()
        {
            TestDatenbank.Leeren();
        }

        [Fact]
        public void Quellen_Liste_zeigt_Lieferant_und_Symbol_sortiert_nach_Lieferant()
        {
            // Zeta is inserted before Alpha, so a sorted result cannot come from insertion order
            // alone.
            long zeta = TestDatenbank.Lieferant("Zeta", "Z");
            long alpha = TestDatenbank.Lieferant("Alpha", "A");
            TestDatenbank.Quelle(zeta, "direkt", "http://127.0.0.1/{artikelnr}.jpg");
            TestDatenbank.Quelle(alpha, "direkt", "http://127.0.0.1/{artikelnr}.jpg");
            // This inactive source points at supplier -5, which has no supplier row; the list must
            // show it as "?????" and put it first.
            TestDatenbank.Ausfuehren("INSERT INTO bic.quellen (lieferant, aktiv) VALUES (-5, 0)");

            var liste = new Quellen_Liste().QuellenListe;

            Assert.Equal(new[] { "?????", "Alpha", "Zeta" }, liste.Select(e => e.Lieferant));
            // Aktiv holds an icon resource path rather than a flag: the delete icon for an
            // inactive source, the checkmark for an active one.
            Assert.Equal("/BilderConnector;component/Resources/icons8_Delete_16px.png", liste[0].Aktiv);
            Assert.Equal("/BilderConnector;component/Resources/icons8_Checkmark_16px.png", liste[1].Aktiv);
        }

        [Fact]
        public void Quelle_ohne_Daten_gibt_die_Vorgaben_fuer_eine_neue_Quelle()
        {
            // No Daten is set, so nothing is read from the database.
            var quelle = new Quelle();

            Assert.Equal("direkt", quelle.AktuelleVerbindungsmethode);
            Assert.Equal(5, quelle.AktuellerInterval);
            Assert.Equal(1, quelle.AktuellerImportIntervalOhneBild);
            Assert.Equal(22, quelle.Port);
            Assert.Equal(0, quelle.AktuellerLieferant);
            Assert.Equal("", quelle.Url);
        }

        [Fact]
        public void Quelle_mit_Daten_gibt_die_Werte_der_Quelle_und_Port_0_als_22()
        {
            long lieferant = TestDatenbank.Lieferant("Zeta", "Z");
            TestDatenbank.Lieferant("Alpha", "A");
            // The positional 3, "img.gross" and "data-src" come back below as
            // AktuelleBilderStruktur, Selektor and Attribut.
            long id = TestDatenbank.Quelle(lieferant, "url", "http://127.0.0.1/{artikelnr}.html", 3, "img.gross", "data-src");
            // The intervals are set by SQL because the helper does not take them; the port is left
            // as the helper stores it.
            TestDatenbank.Ausfuehren("UPDATE bic.quellen SET import_interval = 2, import_interval_ohne_bild = 4, import_unterbrechung = 10 WHERE id = @id", new { id });

            // Setting Daten to a source id loads that source's row into the model.
            var quelle = new Quelle { Daten = id };

            // The supplier choices are sorted by name, not by id: Alpha comes before Zeta although
            // Zeta was inserted first.
            Assert.Equal(new[] { "Alpha", "Zeta" }, quelle.LieferantenListe.Select(l => l.Value));
            Assert.Equal(lieferant, quelle.AktuellerLieferant);
            Assert.Equal("url", quelle.AktuelleVerbindungsmethode);
            Assert.Equal("http://127.0.0.1/{artikelnr}.html", quelle.Url);
            Assert.Equal("img.gross", quelle.Selektor);
            Assert.Equal("data-src", quelle.Attribut);
            Assert.Equal(3, quelle.AktuelleBilderStruktur);
            Assert.Equal(2, quelle.AktuellerInterval);
            Assert.Equal(4, quelle.AktuellerImportIntervalOhneBild);
            Assert.Equal(10, quelle.AktuelleImportUnterbrechung);
            Assert.Equal(22, quelle.Port);
        }

        [Fact]
        public void InitialisiereModul_meldet_das_Modul_einmal_an()
        {
            // The second call must not add a row; Single() throws if there is more than one.
            ModulHandling.InitialisiereModul();
            ModulHandling.InitialisiereModul();

            var ping = TestDatenbank.Liste<(string modul, string menue_eintrag, int id_computer)>(
                "SELECT modul, menue_eintrag, id_computer FROM y42.modul_ping").Single();
            Assert.Equal((Settings.ModulName, Settings.MenueEintrag, AktComputer.Id), ping);
        }
    }
}
