/*
 * Starts the module's ping timer at most once and stops it before ending the process. The static
 * flag keeps repeated starts from starting a second ping and keeps stops from stopping a ping that
 * isn't running.
 */
using System;
using brideTor.Timer;
using BilderConnector.BCSettings;
using brideTor;

namespace BilderConnector.BCTools
{
    public static class ModulHandling
    {
        static bool TimerLaeuft { get; set; } = false;

        /// <summary>
        /// Starten des Ping-Timers für das Modul
        /// </summary>
        public static void InitialisiereModul()
        {
            if (!TimerLaeuft)
            {
                Ping.StartePing(Settings.ModulName, Settings.MenueEintrag);
                TimerLaeuft = true;
            }
        }

        /// <summary>
        /// Beenden des Services bzw. Daemons
        /// </summary>
        public static void BeendeModul()
        {
            if (TimerLaeuft)
            {
                Ping.StoppePing();
                TimerLaeuft = false;
            }
        
            // The process exits even when no ping was ever started.
            Environment.Exit(0);
        }
    }
}
