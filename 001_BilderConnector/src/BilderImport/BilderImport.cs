/*
 * Downloads product images for the articles of one supplier source and saves them as files under
 * the configured image folder. For each source URL it keeps an MD5 hash in bic.bilder, so an
 * unchanged image is not written again. HoleBilder walks the source's articles. Per article it
 * either fills placeholders in the source URL, optionally over a counter range, or scrapes image
 * links from an HTML page through HoleBilderUrlsAusHtml. Every candidate URL then goes through
 * HoleBild, which downloads the image, checks its format, compares hashes, and writes the file and
 * its row. Test-run figures are published through TempDaten, and problems collect in LogMsg until
 * SendeLogWennNotwendig sends them.
 */
using BilderConnector.BCSettings;
using BilderConnector.Models.bic;
using Npgsql;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using brideTor;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Io;

namespace BilderConnector.BilderImport
{
    /// <summary>
    /// The only instance state is the collected log text and the disk-full flag, so one instance
    /// can process several sources and report their problems together.
    /// </summary>
    class BilderImport
    {
        /// <summary>
        /// Each message is followed by a blank line; the text is cleared only after
        /// SendeLogWennNotwendig has sent it.
        /// </summary>
        public string LogMsg { get; set; } = "";        
        /// <summary>
        /// Set when free space in the image folder drops below 3 GiB, which makes HoleBilder return
        /// null; nothing in this class resets it.
        /// </summary>
        public bool platteVoll = false;

        /// <summary>
        /// Returns (images found, images newly written) for the source row quelle, or null when a
        /// shutdown is detected or the disk is full. With alleArtikel false, only articles that
        /// have no bic.bilder row at all are processed. A non-empty testlaufId marks a test run:
        /// the final counts are published and the "no images" message is suppressed. Exceptions are
        /// logged, and the counts reached so far are still returned.
        /// </summary>
        public Tuple<int, int> HoleBilder(bool alleArtikel, NpgsqlDataReader quelle, string testlaufId = "")
        {
            int anzahlBilder = 0;
            int anzahlErsetzt = 0;

            try
            {
                // "direkt" fills placeholders in the source URL and "url" scrapes image links from
                // a page; with any other value the articles are stepped through without any
                // download.
                string verbindungsmethode = quelle["verbindungsmethode"].ToString();

                using (var connection_master = new NpgsqlConnection(DB.ConnectionString))
                {
                    using (var connection = new NpgsqlConnection(DB.ConnectionString))
                    {
                        SimpleLog.Info("Hole Artikel-Anzahl");

                        connection.Open();

                        string sql = null;
                        string sql_count = null;
                        int artikelAnzahl = 0;

                        // Both variants join each article to its main supplier's relation row,
                        // which supplies the supplier article number, and to the supplier row,
                        // whose kennung becomes the image subfolder.
                        if (alleArtikel)
                        {
                            sql = @"SELECT a.gtin, a.id as artikel_id, lr.artikelnummer_lieferant, l.kennung FROM std.artikel a, std.artikel_lieferanten_r lr, std.lieferanten l WHERE a.hauptlieferant_id = @lieferant AND lr.id_lieferant = a.hauptlieferant_id AND lr.id_artikel = a.id AND l.id = lr.id_lieferant";
                            sql_count = @"SELECT COUNT(*) FROM std.artikel a, std.artikel_lieferanten_r lr, std.lieferanten l WHERE a.hauptlieferant_id = @lieferant AND lr.id_lieferant = a.hauptlieferant_id AND lr.id_artikel = a.id AND l.id = lr.id_lieferant";
                        }
                        else
                        {
                            // The NOT IN subquery skips articles that already have an image row
                            // from any source or computer.
                            sql = @"SELECT a.gtin, a.id as artikel_id, lr.artikelnummer_lieferant, l.kennung FROM std.artikel a, std.artikel_lieferanten_r lr, std.lieferanten l  WHERE a.hauptlieferant_id = @lieferant  AND lr.id_lieferant = a.hauptlieferant_id AND lr.id_artikel = a.id AND l.id = lr.id_lieferant AND a.id NOT IN (SELECT distinct artikel_id FROM bic.bilder) ";
                            sql_count = @"SELECT COUNT(*) FROM std.artikel a, std.artikel_lieferanten_r lr, std.lieferanten l  WHERE a.hauptlieferant_id = @lieferant  AND lr.id_lieferant = a.hauptlieferant_id AND lr.id_artikel = a.id AND l.id = lr.id_lieferant AND a.id NOT IN (SELECT distinct artikel_id FROM bic.bilder) ";
                        }
                        // The count runs before the main query so the test-run total is known
                        // before progress updates start.
                        using(NpgsqlCommand c = new NpgsqlCommand(sql_count, connection))
                        {
                            c.Parameters.AddWithValue("@lieferant", quelle["lieferant"]);
                            using(NpgsqlDataReader r = c.ExecuteReader())
                            {
                                r.Read();
                                // COUNT(*) always returns exactly one row, so a single Read is
                                // enough.
                                artikelAnzahl = int.Parse(r[0].ToString());
                            }
                        }

                        // Written on every call, including when testlaufId is empty.
                        TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".Testlauf.artikel_gesamt", testlaufId, artikelAnzahl.ToString(), 60);

                        using (var command = new NpgsqlCommand(sql, connection))
                        {
                            command.Parameters.AddWithValue("@lieferant", quelle["lieferant"]);
                            // HoleBild and HoleBilderUrlsAusHtml read the current article from
                            // this reader, so it stays on one row for the whole iteration. Their
                            // own database work uses separate connections because this connection
                            // is busy with the open reader.
                            using (var reader = command.ExecuteReader())
                            {
                                int artikelFortschritt = 0;

                                while (reader.Read())
                                {
                                    SimpleLog.Info("Bearbeite Bild " + reader["artikelnummer_lieferant"]?.ToString());

                                    // Checked before each article, so a shutdown stops between
                                    // articles. Returning null here also skips the test-run totals
                                    // at the end.
                                    if (Zaltetix.TesteSystemAufShutdown())
                                        return null;

                                    // If the drive can't be queried, the exception is swallowed
                                    // and the import continues without the space check.
                                    try
                                    {
                                        DriveInfo di = new DriveInfo(Settings.BilderOrdner);
                                        // Integer division truncates to whole GiB: 3.9 GiB free
                                        // becomes 3 and the run continues, while 2.99 GiB becomes
                                        // 2 and the run stops.
                                        if (di.AvailableFreeSpace / 1024 / 1024 / 1024 < 3)
                                        {
                                            platteVoll = true;
                                            return null;
                                            // Ordner ist zu klein
                                        }
                                    }
                                    catch { }


                                    SimpleLog.Info("Beachte CPULeistung");
                                    Zaltetix.BeachteCPULeistung(2);
                                    SimpleLog.Info("Beachte CPULeistung - fertig");



                                    artikelFortschritt++;
                                    // Progress counts articles started, including those that yield
                                    // no image.
                                    TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".Testlauf.artikel_fortschritt", testlaufId, artikelFortschritt.ToString(), 60);




                                    switch (verbindungsmethode)
                                    {                                        
                                        case "direkt":
                                            // A "{zaehler|...}" placeholder requests a series of
                                            // images per article. Its body is a von-bis range,
                                            // then an optional prefix (default "-") and an
                                            // optional suffix (default none).
                                            if (quelle["url"].ToString().Contains("{zaehler|"))
                                            {
                                                // For a URL ending in "{zaehler|1-3|_|x}.jpg", the
                                                // text after the marker is cut at the first '}',
                                                // giving "1-3|_|x", which splits into ["1-3", "_",
                                                // "x"].
                                                string[] zaehlerParameter = quelle["url"].ToString().Split(new string[] { "{zaehler|" }, StringSplitOptions.None)[1].Split(new char[] { '}' })[0].Split(new char[] { '|' });
                                                string[] von_bis = zaehlerParameter[0].Split('-');
                                                bool alphaZaehler = false;
                                                string suffix = "";
                                                string zahlenPrefix = "-";
                                                bool lowerCase = false;

                                                if (zaehlerParameter.Length > 1)
                                                    zahlenPrefix = zaehlerParameter[1];
                                                if (zaehlerParameter.Length > 2)
                                                    suffix = zaehlerParameter[2];

                                                int von = 0;
                                                int bis = 0;
                                                // Each bound is either a number or a single letter.
                                                // A longer non-numeric bound leaves the switch
                                                // through break, so this article gets no download
                                                // and the next article follows.
                                                if (!int.TryParse(von_bis[0], out von))
                                                {
                                                    if(von_bis[0].Length > 1)
                                                    {
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        // Upper-casing and subtracting 64 maps A..Z to
                                                        // 1..26, so "a" and "A" both become 1.
                                                        von = Char.ToUpper(Convert.ToChar(von_bis[0])) - 64;
                                                    }
                                                }
                                                // Only the upper bound decides letter output and its
                                                // case: "1-d" yields a, b, c, d, while "a-D" yields
                                                // A, B, C, D.
                                                if (!int.TryParse(von_bis[1], out bis))
                                                {
                                                    if(von_bis[1].Length > 1)
                                                    {
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        char c = Convert.ToChar(von_bis[1]);
                                                        if (Char.IsLower(c))
                                                        {
                                                            lowerCase = true;
                                                        }
                                                        bis = Char.ToUpper(c) - 64;
                                                        alphaZaehler = true;
                                                    }
                                                }

                                                // Rebuilds the exact placeholder body so the
                                                // URL-segment parameter named "zaehler|1-3|_|x"
                                                // replaces "{zaehler|1-3|_|x}" when the request URI
                                                // is built.
                                                string suffixGanzerParameter = zaehlerParameter[0];
                                                if (zaehlerParameter.Length > 1)
                                                    suffixGanzerParameter = suffixGanzerParameter + "|" + zaehlerParameter[1];
                                                if (zaehlerParameter.Length > 2)
                                                    suffixGanzerParameter = suffixGanzerParameter + "|" + zaehlerParameter[2];


                                                // Numbers the images actually found and drives the
                                                // file-name suffix. It advances only when HoleBild
                                                // reports an existing or newly written image.
                                                var suffix_counter = 1;

                                                // Hashes of the images downloaded for this article,
                                                // in order and with repeats. HoleBild won't write an
                                                // image whose hash is already in this list.
                                                List<string> hash_liste = new List<string>();


                                                // The first request fills the counter placeholder
                                                // with the configured suffix parameter instead of a
                                                // counter value, so one image is fetched before the
                                                // numbered ones.
                                                List<QuelleParams> parameters = new List<QuelleParams>() {
                                                    new QuelleParams("zaehler|" + suffixGanzerParameter, suffix, ParameterType.UrlSegment),
                                                    new QuelleParams("gtin", reader["gtin"].ToString(), ParameterType.UrlSegment),
                                                    new QuelleParams("artikelnr", reader["artikelnummer_lieferant"].ToString(), ParameterType.UrlSegment),
                                                    new QuelleParams("artikelnr|num", new string(reader["artikelnummer_lieferant"].ToString().Where(char.IsDigit).ToArray()), ParameterType.UrlSegment)
                                                };                                                

                                                // counter and suffix_counter are both 1 here, so
                                                // this image receives the first file suffix of the
                                                // source's bilder_struktur.
                                                Tuple<int, string> result = HoleBild(quelle, reader, quelle["url"].ToString(), parameters, counter: suffix_counter, suffix_counter: suffix_counter, hash_liste: hash_liste);
                                                if (result.Item2 != null)
                                                {
                                                    if (hash_liste.Count >= 2 && hash_liste[hash_liste.Count - 2] == hash_liste[hash_liste.Count - 1] && hash_liste[hash_liste.Count - 1] == result.Item2)
                                                    {
                                                        break;
                                                    }
                                                    hash_liste.Add(result.Item2);
                                                }

                                                // Results 1 (already stored) and 2 (newly written)
                                                // both count as found; only 2 counts as replaced.
                                                if (result.Item1 > 0)
                                                {
                                                    anzahlBilder++;
                                                    if (result.Item1 == 2)
                                                    {
                                                        anzahlErsetzt++;
                                                    }
                                                    suffix_counter++;
                                                }









                                                // The range is inclusive. i is passed as counter, so
                                                // with a lower bound of 0 the first iteration gets
                                                // no file suffix.
                                                for (var i = von; i <= bis; i++)
                                                {
                                                    string current_sufix = i.ToString();
                                                    if (alphaZaehler)
                                                    {
                                                        string erg = ((char)(i + 64)).ToString();
                                                        if (lowerCase)
                                                        {
                                                            erg = erg.ToLower();
                                                        }
                                                        current_sufix = erg;
                                                    }

                                                    // The prefix goes before every value. With prefix
                                                    // "_" and range 1-3 the segments are "_1", "_2",
                                                    // "_3"; with the default prefix the first is "-1".
                                                    current_sufix = zahlenPrefix + current_sufix;




                                                    List<QuelleParams> parameters_schleife = new List<QuelleParams>() {
                                                        new QuelleParams("zaehler|" + suffixGanzerParameter, current_sufix, ParameterType.UrlSegment),
                                                        new QuelleParams("gtin", reader["gtin"].ToString(), ParameterType.UrlSegment),
                                                        new QuelleParams("artikelnr", reader["artikelnummer_lieferant"].ToString(), ParameterType.UrlSegment),
                                                        new QuelleParams("artikelnr|num", new string(reader["artikelnummer_lieferant"].ToString().Where(char.IsDigit).ToArray()), ParameterType.UrlSegment)
                                                    };



                                                    // Stop rule example: if the server answers
                                                    // out-of-range counters with one fallback image, its
                                                    // first copy is written and listed. The second
                                                    // returns 0 but is listed again, and the third
                                                    // matches the last two entries and ends the loop.
                                                    result = HoleBild(quelle, reader, quelle["url"].ToString(), parameters_schleife, i, suffix_counter: suffix_counter, hash_liste: hash_liste);
                                                    if (result.Item2 != null)
                                                    {
                                                        // wenn die beiden letzten Bild-Elemente in der Liste identisch sind, und Element vor diesen beiden, dann wurde in der letzten aktion kein Bild gefunden
                                                        // dann also abbrechen
                                                        if (hash_liste.Count >= 2 && hash_liste[hash_liste.Count-2] == hash_liste[hash_liste.Count-1] && hash_liste[hash_liste.Count-1] == result.Item2)
                                                        {
                                                            break;
                                                        }
                                                        hash_liste.Add(result.Item2);
                                                    }

                                                    // A failed or non-image download returns (0, null).
                                                    // It neither feeds the stop rule nor advances
                                                    // suffix_counter, so gaps in the range leave no gaps
                                                    // in the file names.
                                                    if (result.Item1 > 0)
                                                    {
                                                        anzahlBilder++;
                                                        if (result.Item1 == 2)
                                                        {
                                                            anzahlErsetzt++;
                                                        }
                                                        suffix_counter++;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // artikelnr|num keeps only the digits of the
                                                // supplier article number, e.g. "AB-123/4" becomes
                                                // "1234".
                                                List<QuelleParams> parameters = new List<QuelleParams>() {
                                                    new QuelleParams("gtin", reader["gtin"].ToString(), ParameterType.UrlSegment),
                                                    new QuelleParams("artikelnr", reader["artikelnummer_lieferant"].ToString(), ParameterType.UrlSegment),
                                                    new QuelleParams("artikelnr|num", new string(reader["artikelnummer_lieferant"].ToString().Where(char.IsDigit).ToArray()), ParameterType.UrlSegment)
                                                };

                                                // No counter is passed, so the file is named after
                                                // the supplier article number alone, and a changed
                                                // image from the same URL replaces the earlier file.
                                                Tuple<int, string> result = HoleBild(quelle, reader, quelle["url"].ToString(), parameters);
                                                if (result.Item1 > 0)
                                                {
                                                    anzahlBilder++;
                                                    if (result.Item1 == 2)
                                                    {
                                                        anzahlErsetzt++;
                                                    }
                                                }
                                            }
                                            break;

                                        case "url":
                                        {
                                            // The async scrape is waited on synchronously so the
                                            // article reader stays on this row. An empty or failed
                                            // scrape skips the article.
                                            var urls = HoleBilderUrlsAusHtml(quelle, reader).GetAwaiter().GetResult();
                                            if (urls == null || !urls.Any())
                                            {
                                                break;
                                            }

                                            // counter only signals that a series is being fetched
                                            // and stays within a byte for at most 15 links.
                                            // suffix_counter numbers the saved images for the file
                                            // name.
                                            byte counter = 1;
                                            int suffix_counter = 1;
                                            // At most the first 15 matching links are tried per
                                            // article, empty entries included.
                                            foreach (string u in urls.Take(15))
                                            {
                                                if (string.IsNullOrEmpty(u))
                                                {
                                                    continue;
                                                }

                                                  
                                                string url = u;
                                                // Links starting with "/" get the scheme, host and
                                                // port of the source URL. Other relative links are
                                                // requested as they are.
                                                if (u[0] == '/')                                                
                                                {
                                                    Uri uri = new Uri(quelle["url"].ToString());
                                                    url = uri.Scheme + Uri.SchemeDelimiter + uri.Authority + u;
                                                }

                                                // No hash list is passed, so every image whose hash
                                                // differs from its stored row is written, even when
                                                // another link on the page produced the same bytes.
                                                Tuple<int, string> result = HoleBild(quelle, reader, url, counter: counter, suffix_counter: suffix_counter);
                                                if (result.Item1 > 0)
                                                {
                                                    anzahlBilder++;
                                                    if (result.Item1 == 2)
                                                    {
                                                        anzahlErsetzt++;
                                                    }

                                                }

                                                if (result.Item1 > 0)
                                                {
                                                    suffix_counter++;
                                                }
                                                counter++;                                                
                                            }                                            
                                            break;
                                        }
                                    }
                                }

                                // The message only goes into LogMsg; it is sent when
                                // SendeLogWennNotwendig is called.
                                if(anzahlBilder == 0 && string.IsNullOrWhiteSpace(testlaufId))
                                {
                                    Log("Leider konnten mit der Quelle " + quelle["url"]?.ToString() + " keine Bilder gefunden werden.\nBitte überprüfen Sie die Quelle");
                                }
                            }
                        }

                        connection.Close();
                    }
                }
            }
            catch(Exception ex)
            {                
                // An exception anywhere, including one thrown inside HoleBild, ends the whole
                // source run here. The counts reached so far are still published and returned.
                SimpleLog.Log(ex);
            }

            if (!string.IsNullOrWhiteSpace(testlaufId))
            {
                // Both totals are written only for test runs, keyed by testlaufId.
                TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".Testlauf.bilder_gefunden", testlaufId, anzahlBilder.ToString(), 60);
                TempDaten.SchreibeDaten(Settings.ModulKennungOptionen + ".Testlauf.bilder_ueberschrieben", testlaufId, anzahlErsetzt.ToString(), 60);
            }

            return new Tuple<int, int>(anzahlBilder, anzahlErsetzt);
        }


        // return value: Item1: 0 - nichts, 1 - Bild existiert bereits (Hash gleich), 2 - Bild wurde neu geholt
        private Tuple<int, string> HoleBild(NpgsqlDataReader reader, NpgsqlDataReader artikel_reader, string url, List<QuelleParams> parameters = null, int? counter = null, int? suffix_counter = null, List<string> hash_liste = null)
        {
            SimpleLog.Info("Hole Bild" + artikel_reader["artikelnummer_lieferant"]?.ToString());

            // A new client per call. The URL may still contain {placeholders}, which the
            // URL-segment parameters fill when the request is built.
            var client = new RestClient();
            var request = new RestRequest(url);
            if (parameters != null)
            {
                foreach (QuelleParams p in parameters)
                {
                    request.AddParameter(p.bezeichnung, p.wert, p.typ);
                }
            }

            // Pauses import_unterbrechung seconds before each request by appending "000" to the
            // text, e.g. "2" becomes 2000 ms. A NULL column gives "000", so there is no pause.
            Thread.Sleep(Convert.ToInt32(reader["import_unterbrechung"]?.ToString() + "000"));
            // Asks for HTML or JPEG, so the response can be checked below.
            request.AddHeader("Accept", "text/html,image/jpg,image/jpeg");
            byte[] data = client.DownloadData(request);


            // The bytes are decoded only to learn the format; anything System.Drawing can't read
            // counts as no image.
            Image image = null;
            using (var ms = new MemoryStream(data))
            {
                try
                {
                    SimpleLog.Info("From Stream - Start");
                    image = Image.FromStream(ms);
                    SimpleLog.Info("From Stream - Fertig");
                }
                catch
                {
                    SimpleLog.Info("From Stream - nichts gefunden");
                    return new Tuple<int, string>(0, null);
                }
            }

            // Only JPEG and PNG are kept, and the format picks the file extension. GIF, BMP and
            // all other formats return 0.
            string format = null;
            if (System.Drawing.Imaging.ImageFormat.Jpeg.Equals(image.RawFormat))
            {
                format = "jpg";
            }
            else if (System.Drawing.Imaging.ImageFormat.Png.Equals(image.RawFormat))
            {
                format = "png";
            }
            image.Dispose();

            if (format == null)
            {
                return new Tuple<int, string>(0, null);
            }

            // schauen ob hash-wert schon vorhanden ist...
            string hash_db = null;
            Uri uri;
            try
            {
                // The stored path is the full request URI with the placeholders filled in, so each
                // counter value has its own bic.bilder row.
                uri = client.BuildUri(request);

                using (var connection_bilderdb = new NpgsqlConnection(DB.ConnectionString))
                {
                    connection_bilderdb.Open();

                    // The lookup is scoped to source, full URI, article, local folder and
                    // computer, the same five columns InsertOrUpdateHash matches. Another computer
                    // or image folder therefore keeps its own hash rows.
                    string sql = @"SELECT hash FROM bic.bilder WHERE quelle_id = @quelle_id AND pfad = @pfad AND lokaler_pfad = @lokaler_pfad AND id_computer = @id_computer AND artikel_id = @artikel_id";

                    using (var command = new NpgsqlCommand(sql, connection_bilderdb))
                    {
                        command.Parameters.AddWithValue("@quelle_id", Convert.ToInt64(reader["id"]));
                        command.Parameters.AddWithValue("@pfad", uri.ToString());
                        command.Parameters.AddWithValue("@lokaler_pfad", Settings.BilderOrdner);
                        command.Parameters.AddWithValue("@id_computer", AktComputer.Id);
                        command.Parameters.AddWithValue("@artikel_id", artikel_reader["artikel_id"]);

                        using (var r = command.ExecuteReader())
                        {
                            if (r.HasRows)
                            {
                                r.Read();
                                if (r["hash"] != DBNull.Value)
                                {
                                    hash_db = r["hash"].ToString();
                                }
                            }
                        }
                    }

                    connection_bilderdb.Close();
                }
            }
            catch
            {
                // If building the URI or querying the database fails, this image is dropped
                // without writing anything.
                return new Tuple<int, string>(0, null);
            }





            // The hash is taken over BitConverter's hyphenated hex text of the bytes, e.g. bytes
            // 0x01, 0xAB give "01-AB". Stored hashes only match when they were computed the same
            // way.
            string hash = Tools.CreateMD5(BitConverter.ToString(data));


            // The image is unchanged since the stored download. The file on disk is neither
            // checked nor rewritten.
            if (hash == hash_db)
            {
                return new Tuple<int, string>(1, hash);
            }


            // Files go into a subfolder named after the supplier's kennung, created on demand.
            string current_path = string.Format("{0}/{1}", Settings.BilderOrdner, artikel_reader["kennung"]);

            if (!Directory.Exists(current_path))
            {
                Directory.CreateDirectory(current_path);
            }

            string artikelnummer_lieferant = artikel_reader["artikelnummer_lieferant"].ToString();

            // Suffixes apply only when both counters are set and non-zero. The counter and HTML
            // paths provide them; the plain direkt path does not.
            if (counter != null && counter != 0 && suffix_counter != null && suffix_counter != 0)
            {
                // bilder_struktur "0": every image gets a letter, so suffix_counter 1 gives "_a"
                // and 2 gives "_b".
                if (reader["bilder_struktur"].ToString() == "0")
                {
                    artikelnummer_lieferant = artikelnummer_lieferant + "_" + Convert.ToChar(suffix_counter - 1 + Convert.ToByte('a'));
                }
                else if (reader["bilder_struktur"].ToString() == "1")
                {
                    // bilder_struktur "1": the first image keeps the bare number, then 2 gives
                    // "_a" and 3 gives "_b".
                    if (suffix_counter != 1)
                    {
                        artikelnummer_lieferant = artikelnummer_lieferant + "_" + Convert.ToChar(suffix_counter - 2 + Convert.ToByte('a'));
                    }
                }
                else if (reader["bilder_struktur"].ToString() == "2")
                {
                    // bilder_struktur "2": numeric from the start, "_1", "_2", and so on.
                    artikelnummer_lieferant = artikelnummer_lieferant + "_" + suffix_counter;
                }
                else if (reader["bilder_struktur"].ToString() == "3")
                {
                    if (suffix_counter != 1)
                    {
                        // bilder_struktur "3": the first image is bare, then 2 gives "_1" and 3
                        // gives "_2". Any other bilder_struktur value adds no suffix.
                        artikelnummer_lieferant = artikelnummer_lieferant + "_" + (suffix_counter - 1);
                    }
                }
            }




            int returnValue = 0;
            // Without a list, every differing image is written. With a list, a hash already
            // produced for this article returns 0 but still hands the hash back for the caller's
            // stop rule.
            if (hash_liste == null || !hash_liste.Contains(hash))
            {
                // Writing replaces any file with the same name. The hash row is stored only after
                // the write succeeds, keyed by the fully built URI used in the lookup above.
                File.WriteAllBytes(Path.Combine(current_path, artikelnummer_lieferant + "." + format), data);
                InsertOrUpdateHash(Convert.ToInt64(reader["id"]), Convert.ToInt64(artikel_reader["artikel_id"]), uri.ToString(), hash);
                returnValue = 2;
            }
            return new Tuple<int, string>(returnValue, hash);        
        }




        /// <summary>
        /// Assigns rows that have no local path to the current image folder and this computer, so
        /// the five-column hash lookup can find them. The count only decides whether the UPDATE
        /// runs.
        /// </summary>
        public void MigriereBilder()
        {
            using (var connection = new NpgsqlConnection(DB.ConnectionString))
            {
                int anzahlBilder = 0;

                connection.Open();

                using (var command = new NpgsqlCommand(@"SELECT COUNT(*) as bilderCount FROM bic.bilder WHERE lokaler_pfad IS NULL OR lokaler_pfad = ''", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();
                            anzahlBilder = int.Parse(reader["bilderCount"].ToString());
                        }
                    }
                }


                if (anzahlBilder > 0)
                {
                    using (var command = new NpgsqlCommand(@"UPDATE bic.bilder SET lokaler_pfad = @lokaler_pfad, id_computer = @id_computer WHERE lokaler_pfad IS NULL OR lokaler_pfad = ''", connection))
                    {
                        command.Parameters.AddWithValue("@lokaler_pfad", Settings.BilderOrdner);
                        command.Parameters.AddWithValue("@id_computer", AktComputer.Id);
                        command.ExecuteNonQuery();                        
                    }
                }

                connection.Close();
            }
        }




        /// <summary>
        /// Claims every source row that has no computer for the current computer, using the same
        /// count-then-update pattern as MigriereBilder.
        /// </summary>
        public void MigriereQuellen()
        {
            using (var connection = new NpgsqlConnection(DB.ConnectionString))
            {
                int anzahlQuellen = 0;

                connection.Open();

                using (var command = new NpgsqlCommand(@"SELECT COUNT(*) as quellenCount FROM bic.quellen WHERE id_computer IS NULL", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();
                            anzahlQuellen = int.Parse(reader["quellenCount"].ToString());
                        }
                    }
                }


                if (anzahlQuellen > 0)
                {
                    using (var command = new NpgsqlCommand(@"UPDATE bic.quellen SET id_computer = @id_computer WHERE id_computer IS NULL", connection))
                    {
                        command.Parameters.AddWithValue("@id_computer", AktComputer.Id);
                        command.ExecuteNonQuery();
                    }
                }

                connection.Close();
            }
        }

        /// <summary>
        /// Loads the page for one article and returns the chosen attribute of every element that
        /// matches the source's CSS selector. Only {artikelnr}, {artikelnr|num} and {gtin} are
        /// substituted here. Any error, such as a failed load or an invalid selector, yields an
        /// empty list.
        /// </summary>
        static async Task<IEnumerable<string>> HoleBilderUrlsAusHtml(NpgsqlDataReader reader, NpgsqlDataReader artikel_reader)
        {
            try
            {
                // The same per-request pause as in HoleBild, taken before the page is loaded.
                Thread.Sleep(Convert.ToInt32(reader["import_unterbrechung"]?.ToString() + "000"));
            // The default loader lets OpenAsync fetch the page over HTTP.
            var config = AngleSharp.Configuration.Default.WithDefaultLoader();
            using (var context = BrowsingContext.New(config))
            {
            string url = reader["url"].ToString();

            url = url.Replace("{artikelnr}", artikel_reader["artikelnummer_lieferant"].ToString());
            url = url.Replace("{artikelnr|num}", new string(artikel_reader["artikelnummer_lieferant"].ToString().Where(char.IsDigit).ToArray()));
            url = url.Replace("{gtin}", artikel_reader["gtin"].ToString());

            using (var source = await context.OpenAsync(url))
            {
            var bilder = source.QuerySelectorAll(reader["selektor"].ToString());
            string attribut;

            // A missing, NULL or blank attribut column falls back to "src".
            if (reader["attribut"] == null || reader["attribut"] == DBNull.Value || reader["attribut"].ToString().Trim() == "")
            {
                attribut = "src";
            }
            else
            {
                attribut = reader["attribut"].ToString();
            }

            // Entries may be empty; the caller skips them. The list is read before the page and
            // its browsing context are disposed.
            return bilder.Attr(attribut).ToList();
            }
            }
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Update-then-insert keyed on five columns; the parameters are bound once and reused by
        /// both statements. A null hash stores nothing.
        /// </summary>
        private void InsertOrUpdateHash(long quelle_id, long artikel_id, string pfad, string hash)
        {
            if (hash == null)
            {
                return;
            }

            using (var connection = new NpgsqlConnection(DB.ConnectionString))
            {
                connection.Open();

                using (var command = new NpgsqlCommand(@"", connection))
                {
                    command.Parameters.AddWithValue("@quelle_id", quelle_id);
                    command.Parameters.AddWithValue("@artikel_id", artikel_id);
                    command.Parameters.AddWithValue("@pfad", pfad);
                    command.Parameters.AddWithValue("@hash", hash);
                    command.Parameters.AddWithValue("@lokaler_pfad", Settings.BilderOrdner);
                    command.Parameters.AddWithValue("@id_computer", AktComputer.Id);

                    command.CommandText = @"UPDATE bic.bilder SET hash = @hash WHERE quelle_id = @quelle_id AND artikel_id = @artikel_id AND pfad = @pfad AND lokaler_pfad = @lokaler_pfad AND id_computer = @id_computer";
                    // Zero updated rows means there is no row for this key yet, so the same
                    // parameters are used to insert one.
                    if (command.ExecuteNonQuery() == 0)
                    {
                        command.CommandText = @"INSERT INTO bic.bilder (quelle_id, artikel_id, pfad, lokaler_pfad, id_computer, hash) VALUES(@quelle_id, @artikel_id, @pfad, @lokaler_pfad, @id_computer, @hash)";
                        command.ExecuteNonQuery();
                    }
                }

                connection.Close();
            }
        }


        /// <summary>
        /// Messages from several sources pile up until they are sent.
        /// </summary>
        public void Log(string text)
        {
            LogMsg += text + "\n\n";
        }

        /// <summary>
        /// Sends all collected messages as one notification to the configured recipient group, then
        /// clears them. Nothing is sent while the log is blank.
        /// </summary>
        public void SendeLogWennNotwendig()
        {
            if (!string.IsNullOrWhiteSpace(LogMsg))
            {
                Nachricht.SendeNachrichtAnGruppe(null, "Connector für Artikelbilder", Settings.EmpfaengerBenachrichtigungen, "Problem beim Import aufgetreten", "Beim Versuch, den Import auszuführen, sind folgende Probleme aufgetreten:\n\n" + LogMsg);
                LogMsg = "";
            }
        }
    }
}
