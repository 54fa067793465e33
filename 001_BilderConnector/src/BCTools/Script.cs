/*
 * Holds C# source fragments meant to be joined as header + body + footer, giving the text of a
 * public class Script. The CSV and Y42 pairs open a method before the body and return a parameter
 * after it, so their body is method statements. The plain pair opens only the class, so its body
 * must be class members.
 */
using System;

using brideTor.Models;
using System.CodeDom.Compiler;
using System.Windows;
using System.Dynamic;

namespace BilderConnector.BCTools
{
    static class Script
    {
        /// <summary>
        /// Leaves the class brace open; only FOOTER closes it, so the two must be used together.
        /// </summary>
        private const string HEADER = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {";

        private const string FOOTER = @"
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }";

        /// <summary>
        /// The body runs inside BearbeiteDaten and may change csvDaten, which FOOTER_ARTIKEL_CSV
        /// returns; model types are fully qualified because only System is imported.
        /// </summary>
        public const string HEADER_ARTIKEL_CSV = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public BuschConnector.Models.CSV.Artikel BearbeiteDaten(int zaehler, BuschConnector.Models.CSV.Artikel csvDaten, brideTor.Models.Artikel y42Artikel)
                {
";

        /// <summary>
        /// Log appends a blank line after each text, e.g. Log("a") then Log("b") leaves LogMsg as
        /// "a\n\nb\n\n".
        /// </summary>
        public const string FOOTER_ARTIKEL_CSV = @"
                    return csvDaten;
                }
                
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }";
        /// <summary>
        /// The body may edit artikelNeu, which FOOTER_ARTIKEL_Y42 returns, while artikelAlt is also
        /// passed in.
        /// </summary>
        public const string HEADER_ARTIKEL_Y42 = @"
            using System;
            // Die Klasse MUSS public sein, sonst kann unsere Script-Enginge nicht darauf zugreifen!
            public class Script
            {
                public brideTor.Models.Artikel BearbeiteArtikel(int zaehler, brideTor.Models.Artikel artikelNeu, brideTor.Models.Artikel artikelAlt)
                {
";

        public const string FOOTER_ARTIKEL_Y42 = @"
                    return artikelNeu;
                }
                
                public string LogMsg {get;set;}
                private void Log(string text)
                {
                    /*
                     * Einfach nur den String zum Log hinzufügen
                     */     
                    LogMsg += text + ""\n\n"";
                }
            }";
    }
}
