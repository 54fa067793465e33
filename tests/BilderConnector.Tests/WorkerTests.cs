/*
 * Runs the background image import against a local test server and the test database provided by
 * ImportTest. Each test inserts suppliers, articles and sources, and serves pictures or leaves
 * them out. LasseWorkerLaufen then runs the worker until a condition over the database holds.
 * Afterwards the test checks the files under Ordner, the rows in bic.bilder, the next-import
 * timestamps of the sources, the requests the server received and the messages written.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using BilderConnector.BCSettings;
using brideTor;
using Xunit;

namespace BilderConnector.Tests
{
    /// <summary>
    /// The background import as the App starts it: new ImportiereBilder() in a Dispatcher loop.
    /// </summary>
    public class WorkerTests : ImportTest
    {
        /// <summary>
        /// The worker records its last run under this option key; writing the key lets a test
        /// pretend a run has just happened.
        /// </summary>
        private const string LetzterLauf = Settings.ModulKennungOptionen + ".ImportiereBilder.LetzterLauf";

        /// <summary>
        /// The column name is placed into the SQL text directly, so only the fixed names used in
        /// these tests are passed in.
        /// </summary>
        private static DateTime? Datum(string spalte, long quelle)
        {
            return TestDatenbank.Wert<DateTime?>($"SELECT {spalte} FROM bic.quellen WHERE id = @quelle", new { quelle });
        }

        [Fact]
        public void Worker_holt_das_Bild_jedes_Artikels_und_setzt_die_naechsten_Importe()
        {
            long lieferant = TestDatenbank.Lieferant("Lieferant A", "LA");
            long artikel = TestDatenbank.Artikel(lieferant, "AB12");
            TestDatenbank.Artikel(lieferant, "CD34");
            // EF56 has no picture on the server; the file count below shows that a missing picture
            // leaves no file.
            TestDatenbank.Artikel(lieferant, "EF56");
            Server.Bild("/bilder/AB12.jpg", Color.Red);
            // A PNG behind a .jpg address is stored as .png.
            Server.Bild("/bilder/CD34.png", Color.Green);
            // The source only asks for .jpg addresses, so the PNG bytes are also served under the
            // .jpg path.
            Server.Inhalte["/bilder/CD34.jpg"] = Server.Inhalte["/bilder/CD34.png"];
            long quelle = TestDatenbank.Quelle(lieferant, "direkt", Server.Adresse + "/bilder/{artikelnr}.jpg");

            // The next import date is written after the source's pass, so its presence marks the
            // pass as finished.
            TestDatenbank.LasseWorkerLaufen(() => Datum("naechster_import", quelle) != null);

            Assert.True(File.Exists(Path.Combine(Ordner, "LA", "AB12.jpg")));
            Assert.True(File.Exists(Path.Combine(Ordner, "LA", "CD34.png")));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(Ordner, "LA")).Length);
            var bild = TestDatenbank.Liste<(string hash, string pfad, string lokaler_pfad, int id_computer)>(
                "SELECT hash, pfad, lokaler_pfad, id_computer FROM bic.bilder WHERE artikel_id = @artikel", new { artikel }).Single();
            // The hash is taken over the hyphenated hex text that BitConverter.ToString builds
            // from the downloaded bytes, not over the bytes themselves.
            Assert.Equal(Tools.CreateMD5(BitConverter.ToString(Server.Inhalte["/bilder/AB12.jpg"])), bild.hash);
            Assert.Equal(Server.Adresse + "/bilder/AB12.jpg", bild.pfad);
            Assert.Equal(Ordner, bild.lokaler_pfad);
            Assert.Equal(AktComputer.Id, bild.id_computer);
            // The window from five minutes before now+5 days up to now+5 days leaves room for the
            // run's own time; the no-picture date is checked the same way against one day.
            Assert.InRange(Datum("naechster_import", quelle).Value, DateTime.UtcNow.AddDays(5).AddMinutes(-5), DateTime.UtcNow.AddDays(5));
            Assert.InRange(Datum("naechster_import_ohne_bild", quelle).Value, DateTime.UtcNow.AddDays(1).AddMinutes(-5), DateTime.UtcNow.AddDays(1));
        }

        [Fact]
        public void Worker_importiert_nur_faellige_aktive_Quellen_dieses_Computers()
        {
            // The array is sized 7 so that quellen[i] is the source of supplier i for i from 1 to
            // 6.
            var quellen = new long[7];
            for (int i = 1; i <= 6; i++)
            {
                long lieferant = TestDatenbank.Lieferant("Lieferant " + i, "L" + i);
                TestDatenbank.Artikel(lieferant, "A" + i);
                // Each picture gets its own red shade, so no two served files have the same
                // content.
                Server.Bild($"/q{i}/A{i}.jpg", Color.FromArgb(i * 20, 0, 0));
                quellen[i] = TestDatenbank.Quelle(lieferant, "direkt", Server.Adresse + $"/q{i}/{{artikelnr}}.jpg");
            }
            // Source 3 has one article with a picture already and one without.
            long mitBild = TestDatenbank.Artikel(TestDatenbank.Wert<long>("SELECT lieferant FROM bic.quellen WHERE id = @id", new { id = quellen[3] }), "B3");
            Server.Bild("/q3/B3.jpg", Color.Blue);
            // This row marks B3 as already having a picture on this computer.
            TestDatenbank.Ausfuehren("INSERT INTO bic.bilder (quelle_id, artikel_id, pfad, lokaler_pfad, id_computer, hash) VALUES (@q, @mitBild, 'x', @Ordner, @c, 'x')",
                new { q = quellen[3], mitBild, Ordner, c = AktComputer.Id });
            var zukunft = DateTime.UtcNow.AddDays(2);
            var vergangen = DateTime.UtcNow.AddDays(-2);
            // Source 1 keeps null dates. Source 2 is due only for its full import, source 3 only
            // for its no-picture import, and source 4 for neither. Source 5 is inactive, and
            // source 6 belongs to another computer.
            TestDatenbank.Ausfuehren("UPDATE bic.quellen SET naechster_import = @vergangen, naechster_import_ohne_bild = @zukunft WHERE id = @id", new { vergangen, zukunft, id = quellen[2] });
            TestDatenbank.Ausfuehren("UPDATE bic.quellen SET naechster_import = @zukunft, naechster_import_ohne_bild = @vergangen WHERE id = @id", new { vergangen, zukunft, id = quellen[3] });
            TestDatenbank.Ausfuehren("UPDATE bic.quellen SET naechster_import = @zukunft, naechster_import_ohne_bild = @zukunft WHERE id = @id", new { zukunft, id = quellen[4] });
            TestDatenbank.Ausfuehren("UPDATE bic.quellen SET aktiv = 0 WHERE id = @id", new { id = quellen[5] });
            TestDatenbank.Ausfuehren("UPDATE bic.quellen SET id_computer = -1 WHERE id = @id", new { id = quellen[6] });

            // The run stops once source 1 has a date and the due dates of sources 2 and 3 have
            // moved into the future.
            TestDatenbank.LasseWorkerLaufen(() => Datum("naechster_import", quellen[1]) != null
                && Datum("naechster_import", quellen[2]) > DateTime.UtcNow && Datum("naechster_import_ohne_bild", quellen[3]) > DateTime.UtcNow);

            var angefragt = Server.Anfragen.ToArray();
            Assert.Contains("/q1/A1.jpg", angefragt);
            Assert.Contains("/q2/A2.jpg", angefragt);
            Assert.Contains("/q3/A3.jpg", angefragt);
            // The no-picture pass of source 3 requests A3 but skips B3, which already has a
            // picture.
            Assert.DoesNotContain("/q3/B3.jpg", angefragt);
            Assert.DoesNotContain(angefragt, pfad => pfad.StartsWith("/q4/") || pfad.StartsWith("/q5/") || pfad.StartsWith("/q6/"));
            // Source 2's no-picture date was two days ahead and is now about one day ahead, so its
            // full import also resets that date.
            Assert.InRange(Datum("naechster_import_ohne_bild", quellen[2]).Value, DateTime.UtcNow.AddHours(23), DateTime.UtcNow.AddDays(1));
            // Source 3's full-import date stays within one second of its old value, so the
            // no-picture pass leaves it alone.
            Assert.Equal(zukunft, Datum("naechster_import", quellen[3]).Value, TimeSpan.FromSeconds(1));
            Assert.Null(Datum("naechster_import", quellen[5]));
        }

        [Fact]
        public void Worker_wartet_TimerImportBilder_nach_dem_letzten_Lauf()
        {
            long lieferant = TestDatenbank.Lieferant("Lieferant A", "LA");
            TestDatenbank.Artikel(lieferant, "AB12");
            Server.Bild("/bilder/AB12.jpg", Color.Red);
            long quelle = TestDatenbank.Quelle(lieferant, "direkt", Server.Adresse + "/bilder/{artikelnr}.jpg");
            // A last run 30 seconds ago means the waiting time has not yet passed.
            Option.SchreibeOption(LetzterLauf, DateTime.UtcNow.AddSeconds(-30).ToString());

            // The condition never holds, so the run ends only through the limit given as the
            // second argument; in that time no request and no date may appear.
            TestDatenbank.LasseWorkerLaufen(() => false, 7);

            Assert.Empty(Server.Anfragen);
            Assert.Null(Datum("naechster_import", quelle));
        }

        [Fact]
        public void Worker_warnt_einmal_ohne_Bilderordner_und_meldet_Quellen_ohne_Bilder()
        {
            Settings.BilderOrdner = "";
            Settings.EmpfaengerBenachrichtigungen = "Einkauf";
            // With TimerImportBilder at 0 the worker starts each run without waiting, so several
            // runs fit into one test.
            Option.SchreibeOption(Settings.ModulKennungOptionen + ".Einstellungen", "TimerImportBilder", "0");
            long lieferant = TestDatenbank.Lieferant("Lieferant A", "LA");
            TestDatenbank.Artikel(lieferant, "AB12");
            TestDatenbank.Quelle(lieferant, "direkt", Server.Adresse + "/fehlt/{artikelnr}.jpg");
            // Holds the distinct LetzterLauf values seen so far; three values mean three separate
            // runs.
            var laeufe = new System.Collections.Generic.HashSet<string>();

            // Add returns false for a value already seen, so the condition holds only when a new
            // value brings the count to three.
            TestDatenbank.LasseWorkerLaufen(() => laeufe.Add(Option.LeseOption(LetzterLauf, "")) && laeufe.Count == 3);

            var nachrichten = TestDatenbank.Liste<string>("SELECT text FROM y42.nachrichten WHERE gruppe = 'Einkauf'");
            // Over three runs only two messages appear: the missing-folder warning once and one
            // report of a source without pictures.
            Assert.Equal(2, nachrichten.Count);
            Assert.Single(nachrichten, text => text.Contains("kein Bilder-Ordner"));
            Assert.Single(nachrichten, text => text.Contains("keine Bilder gefunden"));
        }
    }
}
