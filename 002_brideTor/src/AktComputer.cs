using System;
using Dapper;
using Npgsql;

namespace brideTor {
   public static class AktComputer {
      /// <summary>
      /// This computer's row in y42.computer, found by machine name and created on first use.
      /// </summary>
      public static int Id {
         get {
            using (var connection = new NpgsqlConnection(DB.ConnectionString)) {
               return connection.ExecuteScalar<int>("INSERT INTO y42.computer (name) VALUES (@name) ON CONFLICT (name) DO NOTHING; " +
                  "SELECT id FROM y42.computer WHERE name = @name", new { name = Environment.MachineName });
            }
         }
      }
   }
}
