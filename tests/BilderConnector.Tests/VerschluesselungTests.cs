/*
 * Checks that a string encoded with Codiere after Verschluesselung.Init differs from the plain
 * text and decodes back unchanged, and that empty, null or foreign input comes back as an empty
 * string.
 */
using brideTor;
using Xunit;

namespace BilderConnector.Tests
{
    public class VerschluesselungTests
    {
        [Fact]
        public void Codiere_und_Decodiere_nach_Init_geben_den_Text_zurueck()
        {
            Verschluesselung.Init();
            string geheim = "Passwort äöü".Codiere();

            Assert.NotEqual("Passwort äöü", geheim);
            // The umlauts make the round trip cover characters beyond plain ASCII.
            Assert.Equal("Passwort äöü", geheim.Decodiere());
        }

        [Fact]
        public void Leerer_oder_fremder_Text_gibt_leeren_Text()
        {
            Verschluesselung.Init();
            Assert.Equal("", "".Codiere());
            Assert.Equal("", ((string)null).Decodiere());
            Assert.Equal("", "AAECAwQFBgcICQ==".Decodiere());
        }
    }
}
