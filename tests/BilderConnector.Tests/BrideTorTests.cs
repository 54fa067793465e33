/*
 * Checks the key and expiry rules of Option and TempDaten against the emptied database.
 */
using System;
using brideTor;
using Xunit;

namespace BilderConnector.Tests
{
    /// <summary>
    /// The Option and TempDaten rules the jobs rest on.
    /// </summary>
    public class BrideTorTests
    {
        public BrideTorTests()
        {
            // Runs before each test, since xUnit builds a new instance per test; it also sets
            // DB.ConnectionString.
            TestDatenbank.Leeren();
        }

        [Fact]
        public void Option_ohne_Namen_ist_eigener_Wert_und_liefert_sonst_den_Standard()
        {
            // A key never written returns the given default.
            Assert.Equal("31-12-1970 00:00:00", Option.LeseOption("Test.LetzterLauf", "31-12-1970 00:00:00"));

            Option.SchreibeOption("Test.LetzterLauf", "13.12.2026 10:00:00");
            Option.SchreibeOption("Test.LetzterLauf", "start", "0");
            // This write replaces the first nameless one; the named value written in between sits
            // on its own key and is not touched.
            Option.SchreibeOption("Test.LetzterLauf", "14.12.2026 11:00:00");

            Assert.Equal("14.12.2026 11:00:00", Option.LeseOption("Test.LetzterLauf", "31-12-1970 00:00:00"));
            Assert.Equal("0", Option.LeseOption("Test.LetzterLauf", "start", "1"));
            // A name never written falls back to the default, even though the kennung has other
            // rows.
            Assert.Equal("1", Option.LeseOption("Test.LetzterLauf", "gesamt", "1"));
        }

        [Fact]
        public void TempDaten_gelten_bis_zu_ihrem_Ablauf()
        {
            Assert.Null(TempDaten.LeseDaten("Test.Testlauf", "id"));

            TempDaten.SchreibeDaten("Test.Testlauf", "id", "5", 60);
            // Zero minutes expire at once, so the read below returns the default, as a name never
            // written does too.
            TempDaten.SchreibeDaten("Test.Testlauf", "abgelaufen", "5", 0);

            Assert.Equal("5", TempDaten.LeseDaten("Test.Testlauf", "id"));
            Assert.Equal("0", TempDaten.LeseDaten("Test.Testlauf", "abgelaufen", "0"));
            Assert.Equal("0", TempDaten.LeseDaten("Test.Testlauf", "anders", "0"));
        }
    }
}
