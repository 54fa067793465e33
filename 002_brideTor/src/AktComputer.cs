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
               // Looked up first, so the insert (and its sequence value) is spent only once.
               var computer = new { name = Environment.MachineName };
               return connection.QueryFirstOrDefault<int?>("SELECT id FROM y42.computer WHERE name = @name", computer)
                  ?? connection.ExecuteScalar<int>("INSERT INTO y42.computer (name) VALUES (@name) " +
                     "ON CONFLICT (name) DO UPDATE SET name = excluded.name RETURNING id", computer);
            }
         }
      }
   }
}
