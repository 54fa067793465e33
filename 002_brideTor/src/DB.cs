using System.Configuration;

namespace brideTor {
   public static class DB {
      /// <summary>
      /// The connection string named "brideTor" in the program's configuration; tests set their own.
      /// </summary>
      public static string ConnectionString { get; set; } = ConfigurationManager.ConnectionStrings["brideTor"]?.ConnectionString;
   }
}
