using System;
using brideTor;

namespace BilderConnector.BCSettings
{
    /// <summary>
    /// The module's fixed names, and the settings kept through Option under ModulKennungOptionen.
    /// </summary>
    public static class Settings
    {
        public const string ModulName = "BilderConnector";
        public const string MenueEintrag = "Bilder Connector";
        public const string ModulKennungOptionen = "BilderConnector";

        private const string Einstellungen = ModulKennungOptionen + ".Einstellungen";

        /// <summary>
        /// The folder the pictures are stored in; empty until the user sets it.
        /// </summary>
        public static string BilderOrdner
        {
            get => Option.LeseOption(Einstellungen, nameof(BilderOrdner), "");
            set => Option.SchreibeOption(Einstellungen, nameof(BilderOrdner), value);
        }

        /// <summary>
        /// The user group that gets the module's messages.
        /// </summary>
        public static string EmpfaengerBenachrichtigungen
        {
            get => Option.LeseOption(Einstellungen, nameof(EmpfaengerBenachrichtigungen), "");
            set => Option.SchreibeOption(Einstellungen, nameof(EmpfaengerBenachrichtigungen), value);
        }

        /// <summary>
        /// Seconds between two import passes of the worker.
        /// </summary>
        public static int TimerImportBilder => Convert.ToInt32(Option.LeseOption(Einstellungen, nameof(TimerImportBilder), "3600"));
    }
}
