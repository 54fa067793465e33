using System;
using System.Threading;

namespace brideTor {
   public static class Zaltetix {
      private static bool beendet;

      static Zaltetix() {
         AppDomain.CurrentDomain.ProcessExit += (sender, e) => beendet = true;
      }

      /// <summary>
      /// True once the process or the system shuts down, so long loops can stop.
      /// </summary>
      public static bool TesteSystemAufShutdown() {
         return beendet || Environment.HasShutdownStarted;
      }

      /// <summary>
      /// A short pause of the given milliseconds that leaves the processor to other work.
      /// </summary>
      public static void BeachteCPULeistung(int millisekunden) {
         Thread.Sleep(millisekunden);
      }
   }
}
