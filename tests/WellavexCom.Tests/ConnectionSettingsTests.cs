/*
 * Checks how ConnectionSettings resolves host, client, language and the SAP GUI shortcut parameter
 * from a WellavexUrl, optional RFC destination details, a GUI parameter string and a logon entry.
 * The Settings helper fills the fixed constructor arguments, so each test varies only what it
 * examines. French and client 900 are the constructor values that show when no other source
 * supplies one. For client and language the expected values trace the order RFC details, then URL
 * parameters, then constructor arguments.
 */
using System;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation;
using Xunit;

namespace WellavexCom.Tests
{
    public class ConnectionSettingsTests
    {
        /// <summary>
        /// Language FR and client 900 are the defaults, so a value taken from the URL or the RFC
        /// details can be told apart from them.
        /// </summary>
        private static ConnectionSettings Settings(string url, RfcDestinationDetails rfc = null, string guiParam = null,
            string logonEntry = null, bool prioritizeTicket = false, string language = "FR", string client = "900")
        {
            return new ConnectionSettings(new WellavexUrl(url), language, client, IntPtr.Zero, null, logonEntry, rfc,
                SncSsoLogonMode.Default, true, guiParam, false, LogonTicketType.SSO2, prioritizeTicket);
        }

        private const string Url = "https://web.example/sap/bc/gui/sap/its/webgui;~sysid=ABC;~service=3200?~transaction=VA01";

        [Fact]
        public void HostClientAndLanguageComeFromTheFirstSourceThatHasThem()
        {
            var plain = Settings(Url);
            Assert.Equal("web.example", plain.GetHost());
            Assert.Equal("900", plain.GetClient());
            Assert.Equal("FR", plain.GetLanguage());

            // The ~rfcHostName matrix parameter replaces the URL host, and sap-client and
            // sap-language replace the constructor's 900 and FR.
            var fromUrl = Settings(Url.Replace(";~service", ";~rfcHostName=app.example;~service") + "&sap-client=100&sap-language=EN");
            Assert.Equal("app.example", fromUrl.GetHost());
            Assert.Equal("100", fromUrl.GetClient());
            Assert.Equal("EN", fromUrl.GetLanguage());

            // RFC details win over the URL: client 200 and DE rather than 100 and EN.
            var fromRfc = Settings(Url + "&sap-client=100&sap-language=EN", new RfcDestinationDetails { Client = "200", Language = "DE" });
            Assert.Equal("200", fromRfc.GetClient());
            Assert.Equal("DE", fromRfc.GetLanguage());

            // With GuiServiceHost set on the URL, the host comes from it instead of the URL host.
            var service = new WellavexUrl(Url) { GuiServiceHost = "gui.example" };
            var withServiceHost = new ConnectionSettings(service, null, null, IntPtr.Zero, null, null, null, SncSsoLogonMode.Default, true, null, false, LogonTicketType.SSO2, false);
            Assert.Equal("gui.example", withServiceHost.GetHost());
        }

        [Fact]
        public void WithoutConnectStringOrRfcDetailsTheShortcutParamsAreUsed()
        {
            // Neither a connect string nor RFC details exist, so the GUI parameter string is
            // returned unchanged.
            Assert.Equal("/H/x/S/3200", Settings(Url, guiParam: "/H/x/S/3200").GetShortcutParameter());
        }

        [Fact]
        public void ALocalUrlWithALogonEntryIgnoresAllParams()
        {
            // isLocal=true plus a logon entry drops the GUI parameter and leaves the shortcut
            // parameter empty, while the entry name is returned as the logon system description.
            var settings = Settings(Url.Replace(";~service", ";isLocal=true;~service"), guiParam: "/H/x", logonEntry: "Entry");
            Assert.Equal("", settings.GetShortcutParameter());
            Assert.Equal("Entry", settings.GetSaplogonSystemDescriptionName());
        }

        [Fact]
        public void AConnectStringGetsTheSncPartUnlessItHasOne()
        {
            var snc = new RfcDestinationDetails { IsSnc = true, PnameAppl = "p:CN=X", SncQop = "9" };
            // The connect string is URL-decoded (%2F to /, + to space, %3D to =), then the quoted
            // SNC partner name and the quality of protection are appended.
            Assert.Equal("/H/a/S/1 SNC_PARTNERNAME=\"p:CN=X\" SNC_QOP=9",
                Settings(Url.Replace(";~service", ";~connectString=%2FH%2Fa%2FS%2F1;~service"), snc).GetShortcutParameter());
            // A connect string that already has SNC_PARTNERNAME is kept unchanged, without the SNC
            // details.
            Assert.Equal("/H/a SNC_PARTNERNAME=y",
                Settings(Url.Replace(";~service", ";~connectString=%2FH%2Fa+SNC_PARTNERNAME%3Dy;~service"), snc).GetShortcutParameter());
        }

        [Fact]
        public void LoadBalancingUsesTheSystemIdOrTheMessageServer()
        {
            var bySystem = new RfcDestinationDetails { LoadBalancing = true, SystemId = "ABC", LoadBalancingGroup = "SPACE" };
            // With a system id, load balancing yields /R/system/G/group.
            Assert.Equal("/R/ABC/G/SPACE", Settings(Url, bySystem).GetShortcutParameter());

            var byServer = new RfcDestinationDetails { LoadBalancing = true, ServerName = "ms.example", LoadBalancingGroup = "G1" };
            // Without a system id the message server is used with the URL's service 3200, and the
            // logon entry name comes back empty.
            var settings = Settings(Url, byServer, logonEntry: "Entry");
            Assert.Equal("/M/ms.example/S/3200/G/G1", settings.GetShortcutParameter());
            Assert.Equal("", settings.GetSaplogonSystemDescriptionName());
        }

        [Fact]
        public void SncWithoutLoadBalancingNamesHostAndServiceAndATicketAddsTheSupportBit()
        {
            var snc = new RfcDestinationDetails { IsSnc = true, PnameAppl = "p:CN=X", SncQop = "8" };
            // SNC without load balancing builds /H/host/S/service from the URL before the SNC
            // part; prioritizeTicket inserts the support bit between them.
            Assert.Equal("/H/web.example/S/3200 SNC_PARTNERNAME=\"p:CN=X\" SNC_QOP=8", Settings(Url, snc).GetShortcutParameter());
            Assert.Equal("/H/web.example/S/3200 /SUPPORTBIT_ON=NEED_STDDYNPRO SNC_PARTNERNAME=\"p:CN=X\" SNC_QOP=8",
                Settings(Url, snc, prioritizeTicket: true).GetShortcutParameter());
            // Empty RFC details give an empty parameter rather than the URL's host and service.
            Assert.Equal("", Settings(Url, new RfcDestinationDetails()).GetShortcutParameter());
        }
    }
}
