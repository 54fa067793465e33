using System;
using Dapper;
using Npgsql;

namespace brideTor.Timer {
   /// <summary>
   /// Keeps a heartbeat row in y42.modul_ping (module, menu entry, computer, time) while the module
   /// runs, so the ERP can offer its menu entry. Each StartePing adds a row; StoppePing removes it.
   /// </summary>
   public static class Ping {
      private static System.Threading.Timer timer;
      private static long? id;

      public static void StartePing(string modul, string menueEintrag) {
         using (var connection = new NpgsqlConnection(DB.ConnectionString)) {
            id = connection.ExecuteScalar<long>("INSERT INTO y42.modul_ping (modul, menue_eintrag, id_computer, zeit) " +
               "VALUES (@modul, @menueEintrag, @computer, y42.utc_now()) RETURNING id", new { modul, menueEintrag, computer = AktComputer.Id });
         }
         timer = new System.Threading.Timer(_ => Schreibe("UPDATE y42.modul_ping SET zeit = y42.utc_now() WHERE id = @id"),
            null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
      }

      public static void StoppePing() {
         timer?.Dispose();
         timer = null;
         Schreibe("DELETE FROM y42.modul_ping WHERE id = @id");
         id = null;
      }

      private static void Schreibe(string sql) {
         try {
            using (var connection = new NpgsqlConnection(DB.ConnectionString)) {
               connection.Execute(sql, new { id });
            }
         } catch (Exception ex) {
            // A missed heartbeat must not end the program; the next one tries again.
            SimpleLog.Log(ex);
         }
      }
   }
}
