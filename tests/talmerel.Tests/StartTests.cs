/*
 * Opens the login window without starting a server and checks that signing in with both fields
 * empty asks for them.
 */
using Xunit;

namespace talmerel.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoginWindowOpensAndAsksForBothFields()
        {
            var form = Ui.Start();
            Assert.NotNull(Ui.Find(form, "FLIGHT SIMULATOR CONNECTOR"));
            Ui.Click(form, "Bei TalmeRel anmelden");
            Assert.True(Ui.Until(() => Ui.Find(form, "Bitte E-Mail und Passwort eingeben.") != null));
        }
    }
}
