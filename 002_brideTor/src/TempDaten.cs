/*
 * Stores values with an expiry in y42.temp_daten, keyed by kennung and name; the time is taken
 * from y42.utc_now() on the database.
 */
using Dapper;
using Npgsql;

namespace brideTor {
   /// <summary>
   /// Short-lived values in y42.temp_daten; an expired value reads as absent.
   /// </summary>
   public static class TempDaten {
      public static void SchreibeDaten(string kennung, string name, string wert, int minuten) {
         using (var connection = new NpgsqlConnection(DB.ConnectionString)) {
            // Rewriting a key replaces both value and expiry. With 0 minutes the expiry equals
            // now, so the value already reads as absent.
            connection.Execute("INSERT INTO y42.temp_daten (kennung, name, wert, gueltig_bis) " +
               "VALUES (@kennung, @name, @wert, y42.utc_now() + make_interval(mins => @minuten)) " +
               "ON CONFLICT (kennung, name) DO UPDATE SET wert = excluded.wert, gueltig_bis = excluded.gueltig_bis",
               new { kennung, name, wert, minuten });
         }
      }

      public static string LeseDaten(string kennung, string name, string standard = null) {
         using (var connection = new NpgsqlConnection(DB.ConnectionString)) {
            // Expired rows are not deleted here, only filtered out by the strict comparison, so
            // the default is returned.
            return connection.QueryFirstOrDefault<string>("SELECT wert FROM y42.temp_daten " +
               "WHERE kennung = @kennung AND name = @name AND gueltig_bis > y42.utc_now()", new { kennung, name }) ?? standard;
         }
      }
   }
}
