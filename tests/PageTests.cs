/*
 * Tests the login, registration and logout pages through Browser alone, by the text each page
 * shows and the redirects it answers with.
 */
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class PageTests
    {
        [Fact]
        public async Task LogoutEndsTheSessionAndSendsToTheLoginPage()
        {
            Browser browser = await Browser.NewUser("leaver");

            // Logout both redirects to the login page and ends the session, as the next request
            // shows.
            var logout = await browser.Get("/Logout.aspx");
            Assert.Equal("/Default.aspx", logout.Headers.Location?.OriginalString);
            Assert.Equal("/Default.aspx", (await browser.Get("/Shout.aspx")).Headers.Location?.OriginalString);
        }

        [Fact]
        public async Task RegisterTakesANewNameOfLettersAndNumbersOnly()
        {
            var browser = new Browser();
            string name = Browser.NewName("newcomer");

            Assert.Contains("The Account " + name + " Has Been Registered Successfully", await browser.Register(name, "secret"));
            Assert.Contains("The Username " + name + " Is Currently In Use", await browser.Register(name, "other"));
            // One character that is not a letter or digit is enough to refuse the name.
            Assert.Contains("Your Username May Only Contain Numbers Or Letters", await browser.Register(name + "$", "secret"));
        }

        [Fact]
        public async Task LoginTakesTheRightPasswordOnly()
        {
            var browser = new Browser();
            string name = Browser.NewName("member");
            await browser.Register(name, "secret");

            Assert.Contains("Invalid Username or Password", await browser.Login(name, "wrong"));
            // An unknown name gets the same message as a wrong password.
            Assert.Contains("Invalid Username or Password", await browser.Login(Browser.NewName("nobody"), "secret"));
            await browser.Login(name, "secret");
            Assert.Equal("/Shout.aspx", browser.Last.Headers.Location?.OriginalString);
            // Once logged in, the login and register pages send the browser on to the shout page.
            Assert.Equal("/Shout.aspx", (await browser.Get("/Default.aspx")).Headers.Location?.OriginalString);
            Assert.Equal("/Shout.aspx", (await browser.Get("/Register.aspx")).Headers.Location?.OriginalString);
        }
    }
}
