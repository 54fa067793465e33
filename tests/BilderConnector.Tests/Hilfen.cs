/*
 * Test helpers. TestDatenbank points DB.ConnectionString at the test database, empties its tables
 * and inserts suppliers, articles and sources. BildServer answers HTTP on a free local port from
 * an in-memory dictionary and records every path. ImportTest gives each test an empty database, a
 * server and a fresh picture folder. The assembly attribute turns off parallel tests, because all
 * tests share the one database, the stored Settings and the static DB.ConnectionString.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using BilderConnector.BCSettings;
using BilderConnector.Worker;
using Dapper;
using Npgsql;
using brideTor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BilderConnector.Tests
{
    /// <summary>
    /// The test database (BILDERCONNECTOR_DB, else the README's local one), emptied for each test.
    /// </summary>
    static class TestDatenbank
    {
        public static void Leeren()
        {
            // Set on each emptying, so the helpers below and the code under test use the same
            // database.
            DB.ConnectionString = Environment.GetEnvironmentVariable("BILDERCONNECTOR_DB")
                ?? "Host=127.0.0.1;Port=5432;Database=bilderconnector;Username=bilderconnector;Password=bilderconnector";
            // One TRUNCATE lists all the tables together, so PostgreSQL can empty tables that
            // reference each other in one statement.
            Ausfuehren("TRUNCATE bic.bilder, bic.quellen, std.artikel_lieferanten_r, std.artikel, std.lieferanten, std.marken, " +
                "y42.optionen, y42.temp_daten, y42.nachrichten, y42.modul_ping");
        }

        /// <summary>
        /// Each helper opens and disposes its own connection; Dapper opens a closed connection for
        /// the call.
        /// </summary>
        public static int Ausfuehren(string sql, object parameter = null)
        {
            using (var connection = new NpgsqlConnection(DB.ConnectionString))
            {
                return connection.Execute(sql, parameter);
            }
        }

        public static T Wert<T>(string sql, object parameter = null)
        {
            using (var connection = new NpgsqlConnection(DB.ConnectionString))
            {
                return connection.ExecuteScalar<T>(sql, parameter);
            }
        }

        public static List<T> Liste<T>(string sql, object parameter = null)
        {
            using (var connection = new NpgsqlConnection(DB.ConnectionString))
            {
                // The rows are materialized before the using block closes the connection.
                return connection.Query<T>(sql, parameter).AsList();
            }
        }

        public static long Lieferant(string name, string kennung)
        {
            // kennung is the short code whose subfolder BilderImportTests expects the pictures in.
            return Wert<long>("INSERT INTO std.lieferanten (name, kennung) VALUES (@name, @kennung) RETURNING id", new { name, kennung });
        }

        public static long Artikel(long lieferant, string artikelnummer, string gtin = "4000000000001")
        {
            // Articles not given a GTIN share the same default one.
            long id = Wert<long>("INSERT INTO std.artikel (gtin, hauptlieferant_id) VALUES (@gtin, @lieferant) RETURNING id", new { gtin, lieferant });
            // The supplier link carries the supplier's article number, which the tests'
            // {artikelnr} patterns resolve to.
            Ausfuehren("INSERT INTO std.artikel_lieferanten_r (id_artikel, id_lieferant, artikelnummer_lieferant) VALUES (@id, @lieferant, @artikelnummer)",
                new { id, lieferant, artikelnummer });
            return id;
        }

        /// <summary>
        /// A source of this computer; further columns are set with an UPDATE where a test needs them.
        /// </summary>
        public static long Quelle(long lieferant, string verbindungsmethode, string url, int bilderStruktur = 0, string selektor = null, string attribut = null)
        {
            // id_computer is this machine's id, which AktComputer.Id looks up or creates.
            return Wert<long>("INSERT INTO bic.quellen (lieferant, verbindungsmethode, url, bilder_struktur, selektor, attribut, id_computer) " +
                "VALUES (@lieferant, @verbindungsmethode, @url, @bilderStruktur, @selektor, @attribut, @computer) RETURNING id",
                new { lieferant, verbindungsmethode, url, bilderStruktur, selektor, attribut, computer = AktComputer.Id });
        }

        /// <summary>
        /// Runs BilderImport.HoleBilder on the bic.quellen row, as the worker and the test run hand it on.
        /// </summary>
        public static Tuple<int, int> HoleBilder(BilderImport.BilderImport import, long quelle, bool alleArtikel = true, string testlaufId = "")
        {
            // The reader must stay open while HoleBilder runs, so the call is made inside the
            // using blocks.
            using (var connection = new NpgsqlConnection(DB.ConnectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand("SELECT * FROM bic.quellen WHERE id = @id", connection))
                {
                    command.Parameters.AddWithValue("@id", quelle);
                    using (var reader = command.ExecuteReader())
                    {
                        // Read moves the reader onto the source row before it is handed on.
                        reader.Read();
                        // The defaults are true and an empty testlaufId; only the test-run test
                        // passes an id.
                        return import.HoleBilder(alleArtikel, reader, testlaufId);
                    }
                }
            }
        }

        /// <summary>
        /// A new ImportiereBilder on a thread of its own with a Dispatcher loop, as the App keeps it,
        /// until fertig holds or the time is up; then waits for a pass still running.
        /// </summary>
        public static void LasseWorkerLaufen(Func<bool> fertig, int sekunden = 40)
        {
            var thread = new Thread(() =>
            {
                // The worker is created on this thread, and PushFrame below runs this thread's
                // dispatcher loop.
                new ImportiereBilder();
                var frame = new DispatcherFrame();
                var ende = DateTime.Now.AddSeconds(sekunden);
                var pruefer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                // The check runs every 250 ms. The loop ends when fertig returns true or the
                // deadline passes; with 40 seconds it ends about 40.25 s after start at the
                // latest.
                pruefer.Tick += (s, e) => frame.Continue = !fertig() && DateTime.Now < ende;
                pruefer.Start();
                Dispatcher.PushFrame(frame);
            });
            thread.Start();
            thread.Join();
            // After a short pause, taking and releasing the WorkerImportBilder lock waits until a
            // pass that holds it has ended.
            Thread.Sleep(300);
            lock (BCTools.Semaphore.WorkerImportBilder) { }
        }
    }

    /// <summary>
    /// Serves pictures and pages on 127.0.0.1; anything else is a 404. Keeps the paths asked for.
    /// </summary>
    sealed class BildServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public ConcurrentDictionary<string, byte[]> Inhalte { get; } = new ConcurrentDictionary<string, byte[]>();
        public ConcurrentQueue<string> Anfragen { get; } = new ConcurrentQueue<string>();
        public string Adresse { get; }

        public BildServer()
        {
            // A listener on port 0 gets a free port from the system; it is released and the number
            // is handed to HttpListener.
            var frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            int port = ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();
            Adresse = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Adresse + "/");
            listener.Start();
            // A background thread answers one request at a time and does not keep the test process
            // alive.
            new Thread(Bediene) { IsBackground = true }.Start();
        }

        private void Bediene()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch
                {
                    // GetContext throws once Dispose closes the listener, which ends this thread.
                    return;
                }
                string pfad = context.Request.Url.AbsolutePath;
                // The path is recorded before the lookup, so requests for missing paths appear
                // too.
                Anfragen.Enqueue(pfad);
                if (Inhalte.TryGetValue(pfad, out byte[] inhalt))
                {
                    context.Response.ContentType = pfad.EndsWith(".html") ? "text/html" : "application/octet-stream";
                    context.Response.OutputStream.Write(inhalt, 0, inhalt.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Close sends the response, the empty 404 included.
                context.Response.Close();
            }
        }

        public void Seite(string pfad, string html)
        {
            // Setting a path again replaces its content.
            Inhalte[pfad] = Encoding.UTF8.GetBytes(html);
        }

        /// <summary>
        /// A small picture of one colour; other colours give other hashes.
        /// </summary>
        public void Bild(string pfad, Color farbe)
        {
            using (var bitmap = new Bitmap(4, 4))
            using (var stream = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(farbe);
                }
                // A 4 by 4 bitmap of one colour is saved as PNG for .png paths and as JPEG
                // otherwise. The same colour and format give the same bytes, which the series test
                // relies on for its equal pictures.
                bitmap.Save(stream, pfad.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg);
                Inhalte[pfad] = stream.ToArray();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    /// <summary>
    /// Empty database, a new picture folder set in Settings, and a picture server, for each test.
    /// </summary>
    public abstract class ImportTest : IDisposable
    {
        internal readonly BildServer Server = new BildServer();
        /// <summary>
        /// The folder gets a new GUID name, so no files are left over from another test.
        /// </summary>
        protected readonly string Ordner = Path.Combine(Path.GetTempPath(), "bilder-" + Guid.NewGuid().ToString("N"));

        protected ImportTest()
        {
            TestDatenbank.Leeren();
            Directory.CreateDirectory(Ordner);
            // Settings stores the folder in y42.optionen, so it is written after the truncate;
            // written before, it would be wiped.
            Settings.BilderOrdner = Ordner;
        }

        public void Dispose()
        {
            Server.Dispose();
            // The recursive delete also removes the supplier subfolders the import created.
            Directory.Delete(Ordner, true);
        }
    }
}
