/*
 * Checks the XML message format used on the command pipe. A command serialized by
 * StartOkCodeCommand is fed back into CommandAnswer, and hand-written answers test comment
 * skipping, reading the hr and the error description. The Answer helper writes UTF-16 bytes into
 * the answer and then parses them, the same encoding the command produces. The last test checks
 * GuiScreenState's recognition of special screens from transaction, program, screen number and a
 * flag.
 */
using System.Text;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes;
using Xunit;

namespace WellavexCom.Tests
{
    public class PipeMessageTests
    {
        private static CommandAnswer Answer(string xml)
        {
            var answer = new CommandAnswer();
            // The text is written as UTF-16 bytes, matching the encoding declared in the XML head;
            // Parse is called once all bytes are written.
            var bytes = Encoding.Unicode.GetBytes(xml);
            answer.Write(bytes, 0, bytes.Length);
            answer.Parse();
            return answer;
        }

        [Fact]
        public void ACommandIsParsedBackWithItsParams()
        {
            // The OK code holds &, < and >, which must survive escaping when written and
            // unescaping when parsed.
            var command = new StartOkCodeCommand(new CommandPipeClient { PipeProductVersion = 810, PipeProtocolVersion = 31 }, "ABC:1", "/nVA01 & <x>");
            var answer = Answer(Encoding.Unicode.GetString(command.ToArray()));

            Assert.Equal("StartOKCode", answer.CommandName);
            Assert.True(answer.GetParameterValue("id", out string id));
            Assert.Equal("ABC:1", id);
            Assert.True(answer.GetParameterValue("okcode", out string okcode));
            Assert.Equal("/nVA01 & <x>", okcode);
            // A missing parameter returns false and sets the out value to null.
            Assert.False(answer.GetParameterValue("absent", out string absent));
            Assert.Null(absent);
        }
    
        [Fact]
        public void CommentsAreSkippedAndHrIsReadByNameOrNumber()
        {
            const string head = "<?xml version=\"1.0\" encoding=\"UTF-16\" ?>\n <WELLAVEX:Command name=\"Initialize\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n <WELLAVEX:params>\n";
            const string tail = " </WELLAVEX:params>\n </WELLAVEX:Command>\n";

            // The hr is given by name (S_OK) and the hwnd as decimal text. Comments outside and
            // inside values are skipped; inside text only the comment itself is removed, so " a  b
            // " keeps both spaces.
            var ok = Answer(head + "<WELLAVEX:param name=\"hr\">S_OK</WELLAVEX:param> <!-- fine -->\n<WELLAVEX:param name=\"hwnd\">4660</WELLAVEX:param><!-- 1234 -->\n<WELLAVEX:param name=\"text\"> a <!-- x --> b </WELLAVEX:param>\n" + tail);
            Assert.True(ok.GetHR(out var hr));
            Assert.True(HRESULT.SUCCEEDED(hr));
            Assert.True(ok.GetParameterValue("hwnd", out System.IntPtr hwnd));
            Assert.Equal(new System.IntPtr(4660), hwnd);
            Assert.True(ok.GetParameterValue("text", out string text));
            Assert.Equal(" a  b ", text);

            // Here the hr is given as a negative number, which counts as failed, and
            // errorDescription is read separately.
            var failed = Answer(head + "<WELLAVEX:param name=\"hr\">-2147467259</WELLAVEX:param>\n<WELLAVEX:param name=\"errorDescription\">no</WELLAVEX:param>\n" + tail);
            Assert.True(failed.GetHR(out hr));
            Assert.True(HRESULT.FAILED(hr));
            Assert.True(failed.GetErrorDescription(out string description));
            Assert.Equal("no", description);

            // Without an hr parameter GetHR returns false, and a missing hwnd also returns false.
            var none = Answer(head + tail);
            Assert.False(none.GetHR(out hr));
            Assert.False(none.GetParameterValue("hwnd", out hwnd));
        }

        [Fact]
        public void SpecialScreensAreRecognized()
        {
            // The last argument changes the result: GOS is recognized only when it is true.
            Assert.True(GuiScreenState.Get(GuiScreen.StartMenu, "S000", "SAPMSYST", 40, false));
            Assert.True(GuiScreenState.Get(GuiScreen.GOS, "", "SAPLSGOSDS", 1, true));
            Assert.False(GuiScreenState.Get(GuiScreen.GOS, "", "SAPLSGOSDS", 1, false));
            // Rabax is not recognized for these values.
            Assert.False(GuiScreenState.Get(GuiScreen.Rabax, "VA01", "SAPMSSY0", 120, false));
            Assert.True(GuiScreenState.Get(GuiScreen.Login, "S000", "SAPMSYST", 20, false));
        }
    }
}
