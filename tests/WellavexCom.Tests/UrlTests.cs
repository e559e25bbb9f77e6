using com.sap.nw.nwbc.wellavex_com.api;
using Xunit;

namespace WellavexCom.Tests
{
    public class UrlTests
    {
        [Fact]
        public void AWebguiUrlIsParsed()
        {
            // The transaction value *VA01%20P1=1%20P2=2 is expected to split: VA01 without the
            // star becomes Transaction, and the percent-decoded rest becomes DecodedParams, with
            // spaces between the parameters.
            var url = new WellavexUrl("https://host.example:8443/sap/bc/gui/sap/its/webgui;~sysid=ABC;~service=3200;~loginGroup=SPACE?~transaction=*VA01%20P1=1%20P2=2&~nosplash=1&sap-client=100&sap-language=EN&sap-user=JDOE&sap-theme=sap_belize_hcb");

            Assert.Equal("https", url.Protocol);
            Assert.Equal("host.example", url.Host);
            Assert.Equal("8443", url.Port);
            Assert.Equal("/sap/bc/gui/sap/its/webgui", url.Path);
            Assert.Equal("ABC", url.SystemId);
            Assert.Equal("3200", url.Service);
            Assert.Equal("SPACE", url.LoginGroup);
            Assert.Equal("VA01", url.Transaction);
            Assert.Equal("P1=1 P2=2", url.DecodedParams);
            Assert.Equal("100", url.Client);
            Assert.Equal("EN", url.Language);
            Assert.Equal("JDOE", url.User);
            // The sap-theme value sap_belize_hcb is expected to map to the BelizeHcb member.
            Assert.Equal(WellavexUrl.Theme.BelizeHcb, url.ThemeName);
        }

        [Fact]
        public void AnInstanceStandsForItsServiceAndAMissingThemeIsCorbu()
        {
            // Instance 07, given instead of ~service, is expected to yield service 3207; with no
            // sap-theme the theme falls back to Corbu, and with nothing after the transaction
            // DecodedParams is empty rather than null.
            var url = new WellavexUrl("http://h/sap/bc/gui/sap/its/webgui;~instance=07?~transaction=SE80");

            Assert.Equal("3207", url.Service);
            Assert.Equal("SE80", url.Transaction);
            Assert.Equal("", url.DecodedParams);
            Assert.Equal(WellavexUrl.Theme.Corbu, url.ThemeName);
        }

        [Fact]
        public void ALegacyUrlIsParsedAndItsEmptyParamsAreSkipped()
        {
            // In the legacy form the port slot holds the service (3201), the first path segment is
            // the system and the second is the transaction; query parameters are joined with
            // semicolons, and EMPTY= is dropped because its value is empty.
            var url = new WellavexUrl("wellavex://gui.example:3201/XYZ/MM03?MATNR=42&EMPTY=&WERKS=1000");

            Assert.Equal("gui.example", url.Host);
            Assert.Equal("3201", url.Service);
            Assert.Equal("XYZ", url.SystemId);
            Assert.Equal("MM03", url.Transaction);
            Assert.Equal("MATNR=42;WERKS=1000", url.DecodedParams);
        }

        [Fact]
        public void ABuiltUrlParsesBackToItsParts()
        {
            // Going by the asserts below, the arguments are protocol, host, port, an unchecked
            // null, client, language, user, system, service, transaction, params and theme.
            var built = new WellavexUrl("https", "h.example", "44300", null, "200", "DE", "USER1", "QA1", "3200", "SU01", "A B", WellavexUrl.Theme.BelizeHcw);
            var parsed = new WellavexUrl(built.Url);

            Assert.Equal("/sap/bc/gui/sap/its/webgui", parsed.Path);
            Assert.Equal("h.example", parsed.Host);
            Assert.Equal("44300", parsed.Port);
            Assert.Equal("QA1", parsed.SystemId);
            Assert.Equal("3200", parsed.Service);
            Assert.Equal("SU01", parsed.Transaction);
            Assert.Equal("A B", parsed.DecodedParams);
            Assert.Equal("200", parsed.Client);
            Assert.Equal("DE", parsed.Language);
            Assert.Equal("USER1", parsed.User);
            Assert.Equal(WellavexUrl.Theme.BelizeHcw, parsed.ThemeName);
            // For a URL built from parts, PimpedUrl is expected to equal Url.
            Assert.Equal(built.Url, built.PimpedUrl);
            foreach (var theme in new[] { WellavexUrl.Theme.BlueCrystal, WellavexUrl.Theme.Belize, WellavexUrl.Theme.QuartzLight, WellavexUrl.Theme.QuartzDark,
                WellavexUrl.Theme.FioriHCB, WellavexUrl.Theme.FioriHCW, WellavexUrl.Theme.Horizon, WellavexUrl.Theme.HorizonDark })
            {
                // Each listed theme must survive a build and reparse, so ThemeToString and
                // ThemeFromString must agree for all of them; the nulls show that port, client,
                // language, user and params may be left out.
                Assert.Equal(theme, new WellavexUrl(new WellavexUrl("https", "h", null, null, null, null, null, "QA1", "3200", "SU01", null, theme).Url).ThemeName);
            }
        }

        [Fact]
        public void AClonesKeepsAllButWhatItChanges()
        {
            var url = new WellavexUrl("https://h:1/sap/bc/gui/sap/its/webgui;~sysid=ABC;~service=3200?~transaction=VA01&sap-client=100");

            // The one-argument Clone replaces only the transaction, so the system and client come
            // from the original.
            var other = url.Clone("VA02");
            Assert.Equal("VA02", other.Transaction);
            Assert.Equal("ABC", other.SystemId);
            Assert.Equal("100", other.Client);

            // As the asserts show, the five-argument Clone takes system, transaction, host, client
            // and port in that order, while the service stays 3200 from the original.
            var moved = url.Clone("XYZ", "SE38", "other.example", "300", "2");
            Assert.Equal("other.example", moved.Host);
            Assert.Equal("300", moved.Client);
            Assert.Equal("XYZ", moved.SystemId);
            Assert.Equal("2", moved.Port);
            Assert.Equal("3200", moved.Service);
        }

        [Fact]
        public void ThemesMapToTheirNames()
        {
            Assert.Equal(WellavexUrl.Theme.HorizonDark, WellavexUrl.ThemeFromString("HORIZON_DARK"));
            // An empty string maps to Corbu, as a URL without sap-theme does, while an unknown
            // name maps to None.
            Assert.Equal(WellavexUrl.Theme.Corbu, WellavexUrl.ThemeFromString(""));
            Assert.Equal(WellavexUrl.Theme.None, WellavexUrl.ThemeFromString("unknown"));
            Assert.Equal(WellavexUrl.Theme.Belize, WellavexUrl.ThemeFromString(WellavexUrl.ThemeToString(WellavexUrl.Theme.Belize)));
        }
    }
}
