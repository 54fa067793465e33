/*
 * Runs the periodic image import for the active sources assigned to this computer. A
 * DispatcherTimer ticks every five seconds and starts the BackgroundWorker when it is idle. The
 * worker takes a shared lock, enforces a minimum gap between runs stored as an option, warns when
 * no image folder is set, and walks the sources. For each due source it calls HoleBilder and moves
 * the next due date forward in the database. One BilderImport instance collects log text and a
 * disk-full flag; both are reset at the start of each run, and the log is sent at its end.
 */
using System;
using System.Windows.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.Timers;
using System.Windows;
using BilderConnector.BCSettings;
using BilderConnector.BCTools;
using BilderConnector.BilderImport;
using Dapper;
using Npgsql;
using brideTor;

namespace BilderConnector.Worker
{
    public class ImportiereBilder
    {
        #region Variables
        /// <summary>
        /// Der BackgroundWorker, der für das dauerhafte Importieren von Bildern aus Lieferanten-Quellen genutzt wird
        /// </summary>
        private BackgroundWorker Worker { get; set; } = new BackgroundWorker();

        /// <summary>
        /// Der DispatcherTimer, der in regelmäßigen Abständen den BackgroundWorker startet
        /// </summary>
        private readonly DispatcherTimer timerWorker = new DispatcherTimer();
        #endregion

        /// <summary>
        /// Kept across runs, which is why LogMsg and platteVoll are reset before each pass over the
        /// sources.
        /// </summary>
        private readonly BilderImport.BilderImport bilderImport = new BilderImport.BilderImport();

        public ImportiereBilder()
        {
            Option.SchreibeOption($"{Settings.ModulKennungOptionen}.BilderImport", "start", "0"); // Dank dieser Zeile, kann sicher gestellt werden, dass der BilderImport immer im seltenen Fall gestartet wird, wenn wieder Bilder            
            timerWorker.Tick += DispatcherTimer_Tick;
            timerWorker.Interval = new TimeSpan(0, 0, 5); //alle n Sekunden wird hier der Bilder-Import gestartet (siehe unten)
            timerWorker.Start();
            Worker.DoWork += Worker_DoWork;
        }

        /// <summary>
        /// The IsBusy check keeps RunWorkerAsync from being called while a run is still active,
        /// which would throw InvalidOperationException.
        /// </summary>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            //wenn der Bilderimport nicht am laufen ist (Hintergrund), dann starte ihn           
            if (!Worker.IsBusy) Worker.RunWorkerAsync();
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // TryEnter returns at once instead of waiting, so a run finding
            // Semaphore.WorkerImportBilder held skips; the outer finally releases the lock only on
            // the path that took it.
            if (!System.Threading.Monitor.TryEnter(Semaphore.WorkerImportBilder)) return;
            try
            {
                #region Prüfung zeitlicher Abstand
                try
                {
                    // Example: with TimerImportBilder 300 and a last run at 10:00:00 UTC, any
                    // start before 10:05:00 returns; the old default lets the first run pass. The
                    // stamp is written before importing, so a run that fails later still counts.
                    // If the stored text cannot be parsed, the catch returns and no import
                    // happens.
                    if (DateTime.Parse(Option.LeseOption($"{Settings.ModulKennungOptionen}.{nameof(ImportiereBilder)}.LetzterLauf", 
                            "31-12-1970 00:00:00")).AddSeconds(Settings.TimerImportBilder) > DateTime.UtcNow) return;
                    Option.SchreibeOption($"{Settings.ModulKennungOptionen}.{nameof(ImportiereBilder)}.LetzterLauf", DateTime.UtcNow.ToString());
                }
                catch
                {
                    return;
                }
                #endregion
                #region Prüfung Bilderordner
                // After the message is sent, a TempDaten flag written with 60 as its last argument
                // keeps the notification from repeating while that flag reads "1"; the import
                // still proceeds.
                if (string.IsNullOrWhiteSpace(Settings.BilderOrdner) && TempDaten.LeseDaten($"{Settings.ModulKennungOptionen}.{nameof(ImportiereBilder)}.Fehler", "kein_bilderordner", "0") == "0")
                {
                    Nachricht.SendeNachrichtAnGruppe(null,
                        "Connector für Artikelbilder",
                        Settings.EmpfaengerBenachrichtigungen,
                        "Problem beim Import der Artikelbilder aufgetreten",
                        "Es wurde kein Bilder-Ordner angegeben. Aus diesem Grund können keine Artikelbilder importiert werden." +
                            "\n\nDa dies weitreichende Folgen haben kann, empfehlen wir Ihnen, sich schnellstmöglichst darum zu kümmern." +
                            "\n\nGehen Sie dazu bitte in die Einstellungen und geben Sie einen Bilderordner an.");
                    TempDaten.SchreibeDaten($"{Settings.ModulKennungOptionen}.{nameof(ImportiereBilder)}.Fehler", "kein_bilderordner", "1", 60);
                }
                #endregion

                bilderImport.LogMsg = "";
                bilderImport.platteVoll = false;
                try
                {
                    // The reader keeps this connection busy until the loop ends, so the update per
                    // source below opens a second connection of its own.
                    using (var connection = new NpgsqlConnection(DB.ConnectionString))
                    {
                        connection.Open();

                        using (var cmdSelect = new NpgsqlCommand(
                            "SELECT quellen.* FROM bic.quellen WHERE aktiv = 1 " +
                            "AND id_computer = @id_computer", connection))
                        {
                            // Only active sources of the current computer are read.
                            cmdSelect.Parameters.AddWithValue("@id_computer", AktComputer.Id);                            
                               
                            using (var readerQuellen = cmdSelect.ExecuteReader())
                            {
                                while (readerQuellen.Read())
                                {
                                    // Checked before each source; on true, the timer stops so it
                                    // starts no further runs, and the loop ends.
                                    if (Zaltetix.TesteSystemAufShutdown())
                                    {
                                        timerWorker.Stop();
                                        break;
                                    }
                                    
                                    // Um Zeit zu sparen, springe lieber zum Ende der While Schleife, falls direkt ausgewählt und URL nicht angegeben
                                    if (readerQuellen["verbindungsmethode"].ToString() == "direkt" && (readerQuellen["url"] == DBNull.Value
                                        || readerQuellen["url"].ToString() == ""))
                                    {
                                        continue;
                                    }
                                    
                                    // Both intervals are whole days and are read before branching,
                                    // because either update statement may need them.
                                    var importInterval = Convert.ToInt32(readerQuellen["import_interval"]);
                                    var importIntervalOhneBild = Convert.ToInt32(readerQuellen["import_interval_ohne_bild"]);
                                    string sql = null;
                                    // The branches are tested in order and at most one runs: a
                                    // missing or past naechster_import triggers HoleBilder(true)
                                    // and moves both due dates. Otherwise a missing or past
                                    // naechster_import_ohne_bild triggers HoleBilder(false) and
                                    // moves only that date. If nothing is due, sql stays null and
                                    // nothing is written.
                                    if (readerQuellen["naechster_import"] == DBNull.Value)                                    
                                    {
                                        bilderImport.HoleBilder(true, readerQuellen);
                                        // Example: import_interval 3 and import_interval_ohne_bild
                                        // 1 produce interval '+3 days' and '+1 days', each added
                                        // to y42.utc_now().
                                        sql = "UPDATE bic.quellen SET naechster_import = (y42.utc_now() + interval '+" + importInterval.ToString() + " days'), " +
                                                                    "naechster_import_ohne_bild = (y42.utc_now() + interval '+" + importIntervalOhneBild.ToString() + " days') " +
                                                                    "WHERE id = @id";
                                    }
                                    else if (DateTime.Compare(DateTime.Parse(readerQuellen["naechster_import"].ToString()).ToUniversalTime(), DateTime.UtcNow) < 0)
                                    {
                                        bilderImport.HoleBilder(true, readerQuellen);
                                        sql = "UPDATE bic.quellen SET naechster_import = (y42.utc_now() + interval '+" + importInterval.ToString() + " days'), " +
                                                                    "naechster_import_ohne_bild = (y42.utc_now() + interval '+" + importIntervalOhneBild.ToString() + " days') " +
                                                                    "WHERE id = @id";
                                    }
                                    else if (readerQuellen["naechster_import_ohne_bild"] == DBNull.Value)
                                    {
                                        bilderImport.HoleBilder(false, readerQuellen);
                                        sql = "UPDATE bic.quellen SET naechster_import_ohne_bild = (y42.utc_now() + interval '+" + importIntervalOhneBild.ToString() + " days') " +
                                                                    "WHERE id = @id";
                                    }
                                    else if (DateTime.Compare(DateTime.Parse(readerQuellen["naechster_import_ohne_bild"].ToString()).ToUniversalTime(), DateTime.UtcNow) < 0)
                                    {
                                        bilderImport.HoleBilder(false, readerQuellen);
                                        sql = "UPDATE bic.quellen SET naechster_import_ohne_bild = (y42.utc_now() + interval '+" + importIntervalOhneBild.ToString() + " days') " +
                                                                    "WHERE id = @id";
                                    }

                                    // Returning here skips the due-date update for the source just
                                    // processed; the finally blocks still send the log and release
                                    // the lock.
                                    if (Zaltetix.TesteSystemAufShutdown()) return;

                                    // platteVoll is only reset in this method, so a true value
                                    // comes from bilderImport during this run; the break also
                                    // comes before the update, so the current source's due date
                                    // stays unchanged.
                                    if (bilderImport.platteVoll)
                                    {
                                        bilderImport.Log("Die Festplatte, auf dem der Bilder Connector seine Bilder ablegt besitzt zu wenig freien Speicherplatz ( < 3GB)" +
                                                       "\n.es werden keine weiteren Bilder mehr gespeichert");
                                        break;
                                    }
                                    

                                    if (sql != null)
                                    {
                                        using (var connectionUpdate = new NpgsqlConnection(DB.ConnectionString))
                                        {
                                            connectionUpdate.Open();
                                    
                                            using (var cmdUpdate = new NpgsqlCommand(sql, connectionUpdate))
                                            {
                                                // The id comes from the current reader row, so the
                                                // update applies only to the source just processed.
                                                cmdUpdate.Parameters.AddWithValue("@id" , Convert.ToInt64(readerQuellen["id"]));
                                                cmdUpdate.ExecuteNonQuery();
                                            }
                                            connectionUpdate.Close();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any database or import error ends the loop for all remaining sources; the
                    // error is written to debug output and to SimpleLog.
                    Debug.WriteLine($"Fehler: {ex.Message}\n{ex.StackTrace}\n{ex.InnerException?.ToString() ?? ""}\n");
                    SimpleLog.Log(ex);
                }
                finally
                {                    
                    // Runs after errors and early returns inside the import block, so every run
                    // that got past the time check sends its collected log.
                    bilderImport.SendeLogWennNotwendig();
                }
            }
            finally
            {
                // Paired with the successful TryEnter; both calls run on the same thread within
                // this DoWork call, as Monitor.Exit requires.
                System.Threading.Monitor.Exit(Semaphore.WorkerImportBilder);
            }
        }
    }
}
