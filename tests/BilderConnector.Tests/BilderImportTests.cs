/*
 * Tests the picture import end to end. Each test inserts a supplier and articles into the emptied
 * database and serves pictures or pages from the local BildServer. It then creates a bic.quellen
 * row whose url is a pattern with placeholders and runs HoleBilder on it. Finally it checks the
 * files in the supplier's subfolder, the server's request log, the two returned counts and the
 * database rows. Item1 counts the pictures found and Item2 those written, as the second-run test
 * separates them.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using BilderConnector.BCSettings;
using brideTor;
using Xunit;

namespace BilderConnector.Tests
{
    /// <summary>
    /// BilderImport.HoleBilder on a bic.quellen row: series, websites, repeated runs, test runs, migration.
    /// </summary>
    public class BilderImportTests : ImportTest
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own import object with
        /// its own LogMsg.
        /// </summary>
        private readonly BilderImport.BilderImport import = new BilderImport.BilderImport();
        private readonly long lieferant;

        public BilderImportTests()
        {
            // The kennung LA is the name of the subfolder the pictures land in, as Dateien reads
            // it.
            lieferant = TestDatenbank.Lieferant("Lieferant A", "LA");
        }

        private string[] Dateien()
        {
            // Sorted by name, so the arrays in the assertions compare in a fixed order.
            return Directory.GetFiles(Path.Combine(Ordner, "LA")).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        /// <summary>
        /// The structures name a series differently: 0 uses letters from a; 1 uses the bare name
        /// first, then letters; 2 uses numbers from 1; 3 uses the bare name first, then numbers.
        /// </summary>
        [Theory]
        [InlineData(0, "AB12_a.jpg", "AB12_b.jpg", "AB12_c.jpg")]
        [InlineData(1, "AB12.jpg", "AB12_a.jpg", "AB12_b.jpg")]
        [InlineData(2, "AB12_1.jpg", "AB12_2.jpg", "AB12_3.jpg")]
        [InlineData(3, "AB12.jpg", "AB12_1.jpg", "AB12_2.jpg")]
        public void Serie_benennt_die_Bilder_nach_der_Bilderstruktur(int struktur, string erstes, string zweites, string drittes)
        {
            TestDatenbank.Artikel(lieferant, "AB12");
            Server.Bild("/bilder/AB12.jpg", Color.Red);
            Server.Bild("/bilder/AB12_1.jpg", Color.Green);
            Server.Bild("/bilder/AB12_3.jpg", Color.Blue);
            // The series tries AB12.jpg first, then AB12_1 to AB12_3 with _ as separator. AB12_2
            // answers 404, so three pictures are found and all three are written.
            long quelle = TestDatenbank.Quelle(lieferant, "direkt", Server.Adresse + "/bilder/{artikelnr}{zaehler|1-3|_}.jpg", struktur);

            var ergebnis = TestDatenbank.HoleBilder(import, quelle);

            // _2 is missing: the names stay gapless.
            Assert.Equal(new[] { erstes, zweites, drittes }, Dateien());
            Assert.Equal(3, ergebnis.Item1);
            Assert.Equal(3, ergebnis.Item2);
        }

        [Fact]
        public void Serie_speichert_ein_Bild_einmal_und_endet_beim_dritten_gleichen()
        {
            TestDatenbank.Artikel(lieferant, "AB12");
            Server.Bild("/bilder/AB12.jpg", Color.Red);
            Server.Bild("/bilder/AB12-a.jpg", Color.Green);
            Server.Bild("/bilder/AB12-b.jpg", Color.Green);
            Server.Bild("/bilder/AB12-c.jpg", Color.Green);
            Server.Bild("/bilder/AB12-d.jpg", Color.Blue);
            // Without a separator the counter is joined with a hyphen. AB12.jpg (red) and AB12-a
            // (green) are stored. AB12-b repeats the green and is skipped, and AB12-c is the third
            // equal one and ends the series.
            long quelle = TestDatenbank.Quelle(lieferant, "direkt", Server.Adresse + "/bilder/{artikelnr}{zaehler|a-d}.jpg", 2);

            var ergebnis = TestDatenbank.HoleBilder(import, quelle);

            // With structure 2, the two stored pictures are numbered 1 and 2.
            Assert.Equal(new[] { "AB12_1.jpg", "AB12_2.jpg" }, Dateien());
            Assert.Equal(2, ergebnis.Item1);
            // Because the series ended, -d is never requested and its blue picture is never seen.
            Assert.DoesNotContain("/bilder/AB12-d.jpg", Server.Anfragen);
            Assert.Equal(2, TestDatenbank.Wert<int>("SELECT COUNT(*) FROM bic.bilder"));
        }

        [Fact]
        public void Website_holt_hoechstens_15_Bilder_und_ergaenzt_Links_mit_Schema_und_Host()
        {
            TestDatenbank.Artikel(lieferant, "AB12");
            string bilder = "";
            for (int i = 1; i <= 16; i++)
            {
                Server.Bild($"/img/{i}.png", Color.FromArgb(i * 10, 0, 0));
                bilder += $"<img class=\"bild\" src=\"/img/{i}.png\">";
            }
            Server.Seite("/artikel/AB12.html", $"<html><body>{bilder}<img src=\"/img/1.png\"></body></html>");
            // The selector img.bild with an empty attribute reads src. The relative links like
            // /img/1.png are completed with the server's scheme and host.
            long quelle = TestDatenbank.Quelle(lieferant, "url", Server.Adresse + "/artikel/{artikelnr}.html", 0, "img.bild", "");

            var ergebnis = TestDatenbank.HoleBilder(import, quelle);

            // Of the 16 marked images only 15 are fetched; the unmarked image at the end does not
            // match the selector.
            Assert.Equal(15, ergebnis.Item1);
            Assert.Equal(15, Dateien().Length);
            // Structure 0 names the first picture with _a and keeps the link's .png extension.
            Assert.Contains("AB12_a.png", Dateien());
            Assert.DoesNotContain("/img/16.png", Server.Anfragen);
        }

        [Fact]
        public void Website_liest_das_angegebene_Attribut()
        {
            // This article gets its own GTIN, and the url uses {gtin} instead of the article
            // number.
            TestDatenbank.Artikel(lieferant, "AB12", "4012345678901");
            Server.Bild("/gross/4012345678901.jpg", Color.Red);
            Server.Seite("/artikel/4012345678901.html",
                $"<html><body><a class=\"zoom\" src=\"/falsch.jpg\" data-gross=\"{Server.Adresse}/gross/4012345678901.jpg\">x</a></body></html>");
            long quelle = TestDatenbank.Quelle(lieferant, "url", Server.Adresse + "/artikel/{gtin}.html", 1, "a.zoom", "data-gross");

            var ergebnis = TestDatenbank.HoleBilder(import, quelle);

            Assert.Equal(1, ergebnis.Item1);
            // With structure 1 a single picture is named after the article number, without a
            // suffix.
            Assert.Equal(new[] { "AB12.jpg" }, Dateien());
        }

        [Fact]
        public void Zweiter_Lauf_ueber_gleiche_Bilder_zaehlt_sie_als_gefunden_und_schreibt_nichts()
        {
            TestDatenbank.Artikel(lieferant, "AB-123");
            Server.Bild("/bilder/123.png", Color.Red);
            // {artikelnr|num} keeps only the digits of AB-123, so /bilder/123.png is asked for,
            // while the file takes the full number.
            long quelle = TestDatenbank.Quelle(lieferant, "direkt", Server.Adresse + "/bilder/{artikelnr|num}.png");
            TestDatenbank.HoleBilder(import, quelle);
            // With the file gone, the second run still finds the picture but writes neither a file
            // nor a second bic.bilder row.
            File.Delete(Path.Combine(Ordner, "LA", "AB-123.png"));

            var ergebnis = TestDatenbank.HoleBilder(import, quelle);

            Assert.Equal(1, ergebnis.Item1);
            Assert.Equal(0, ergebnis.Item2);
            Assert.Equal(1, TestDatenbank.Wert<int>("SELECT COUNT(*) FROM bic.bilder"));
            Assert.False(File.Exists(Path.Combine(Ordner, "LA", "AB-123.png")));
        }

        [Fact]
        public void Testlauf_schreibt_den_Fortschritt_fuer_QuelleTest_und_meldet_nichts()
        {
            TestDatenbank.Artikel(lieferant, "AB12");
            TestDatenbank.Artikel(lieferant, "CD34");
            // Both articles point to a path that is not served, so nothing is found.
            long quelle = TestDatenbank.Quelle(lieferant, "direkt", Server.Adresse + "/fehlt/{artikelnr}.jpg");

            // Progress goes to TempDaten under ModulKennungOptionen plus ".Testlauf." plus the
            // value name, with the run id as the name.
            TestDatenbank.HoleBilder(import, quelle, true, "test-1");

            string kennung = Settings.ModulKennungOptionen + ".Testlauf.";
            Assert.Equal("2", TempDaten.LeseDaten(kennung + "artikel_gesamt", "test-1"));
            Assert.Equal("2", TempDaten.LeseDaten(kennung + "artikel_fortschritt", "test-1"));
            Assert.Equal("0", TempDaten.LeseDaten(kennung + "bilder_gefunden", "test-1"));
            Assert.Equal("0", TempDaten.LeseDaten(kennung + "bilder_ueberschrieben", "test-1"));
            // LogMsg stays empty in a test run.
            Assert.Equal("", import.LogMsg);
        }

        [Fact]
        public void Migration_gibt_Quellen_und_Bildern_ohne_Computer_diesen_Computer_und_Ordner()
        {
            // One source has no computer and one has another computer (-1).
            long ohne = TestDatenbank.Wert<long>("INSERT INTO bic.quellen (lieferant) VALUES (@lieferant) RETURNING id", new { lieferant });
            long fremd = TestDatenbank.Wert<long>("INSERT INTO bic.quellen (lieferant, id_computer) VALUES (@lieferant, -1) RETURNING id", new { lieferant });
            // The pictures have a null, an empty and a set local path, and the last one belongs to
            // computer -1.
            TestDatenbank.Ausfuehren("INSERT INTO bic.bilder (quelle_id, artikel_id, pfad, lokaler_pfad, id_computer) VALUES (1, 1, 'a', NULL, NULL), (1, 2, 'b', '', NULL), (1, 3, 'c', '/anderswo', -1)");

            import.MigriereQuellen();
            import.MigriereBilder();

            // Only the source without a computer is given this one; the source of -1 keeps its
            // value.
            Assert.Equal(AktComputer.Id, TestDatenbank.Wert<int>("SELECT id_computer FROM bic.quellen WHERE id = @ohne", new { ohne }));
            Assert.Equal(-1, TestDatenbank.Wert<int>("SELECT id_computer FROM bic.quellen WHERE id = @fremd", new { fremd }));
            // Null and empty paths become the picture folder; the set path is kept.
            Assert.Equal(new[] { Ordner, Ordner, "/anderswo" }, TestDatenbank.Liste<string>("SELECT lokaler_pfad FROM bic.bilder ORDER BY pfad"));
            // The two pictures without a computer get this one, so two rows match.
            Assert.Equal(2, TestDatenbank.Wert<int>("SELECT COUNT(*) FROM bic.bilder WHERE id_computer = @id", new { id = AktComputer.Id }));
        }
    }
}
