/*
 * Writes log lines to one file in the temporary folder; each call opens the file, appends and
 * closes it.
 */
using System;
using System.IO;

namespace brideTor {
   /// <summary>
   /// Appends dated lines to brideTor.log in the temporary folder.
   /// </summary>
   public static class SimpleLog {
      private static readonly string datei = Path.Combine(Path.GetTempPath(), "brideTor.log");
      private static readonly object sperre = new object();

      public static void Info(string text) {
         // The lock serializes appends from several threads, such as Ping's timer callback.
         lock (sperre) {
            File.AppendAllText(datei, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} INFO {text}{Environment.NewLine}");
         }
      }

      public static void Log(Exception ex) {
         Info("FEHLER " + ex);
      }
   }
}
