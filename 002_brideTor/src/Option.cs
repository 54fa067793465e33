/*
 * Reads and writes string settings in y42.optionen, opening one connection per call.
 */
using Dapper;
using Npgsql;

namespace brideTor {
   /// <summary>
   /// Lasting settings in y42.optionen, keyed by kennung and name. The forms without a name use the
   /// empty name.
   /// </summary>
   public static class Option {
      public static string LeseOption(string kennung, string name, string standard) {
         using (var connection = new NpgsqlConnection(DB.ConnectionString)) {
            // A missing row gives null here and so the default, and a stored null wert also gives
            // the default.
            return connection.QueryFirstOrDefault<string>("SELECT wert FROM y42.optionen WHERE kennung = @kennung AND name = @name",
               new { kennung, name }) ?? standard;
         }
      }

      /// <summary>
      /// The nameless form is a key of its own: it never sees values written under a name for the
      /// same kennung, as BrideTorTests checks.
      /// </summary>
      public static string LeseOption(string kennung, string standard) {
         return LeseOption(kennung, "", standard);
      }

      public static void SchreibeOption(string kennung, string name, string wert) {
         using (var connection = new NpgsqlConnection(DB.ConnectionString)) {
            // Upsert on the pair (kennung, name): writing twice keeps one row holding the last
            // value.
            connection.Execute("INSERT INTO y42.optionen (kennung, name, wert) VALUES (@kennung, @name, @wert) " +
               "ON CONFLICT (kennung, name) DO UPDATE SET wert = excluded.wert", new { kennung, name, wert });
         }
      }

      public static void SchreibeOption(string kennung, string wert) {
         SchreibeOption(kennung, "", wert);
      }
   }
}
