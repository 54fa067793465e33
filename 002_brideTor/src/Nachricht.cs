using Dapper;
using Npgsql;

namespace brideTor {
   public static class Nachricht {
      /// <summary>
      /// Stores one message for the recipient group in y42.nachrichten, where the ERP shows it to
      /// the group. The first argument is an open connection to write through; null opens one.
      /// </summary>
      public static void SendeNachrichtAnGruppe(NpgsqlConnection verbindung, string absender, string gruppe, string betreff, string text) {
         using (var eigene = verbindung == null ? new NpgsqlConnection(DB.ConnectionString) : null) {
            (verbindung ?? eigene).Execute("INSERT INTO y42.nachrichten (absender, gruppe, betreff, text) VALUES (@absender, @gruppe, @betreff, @text)",
               new { absender, gruppe, betreff, text });
         }
      }
   }
}
