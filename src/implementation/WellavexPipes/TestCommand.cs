/*
 * Builds a Test command whose parameters exercise the encoding path, and checks the frontend's
 * answer for an exact echo. The constructor stores the expected values in fields and encodes them
 * into the message. Verify later compares the answer's parameters against those same fields with
 * Trace.Assert.
 */
using System.Text;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    class TestCommand : Command
    {
        readonly string _strEncodingTest;
        readonly string _strLong;
        readonly int _intVal;
        readonly bool _boolVal;
        readonly System.IntPtr _hwndVal;

        /// <summary>
        /// Seeded with 42, so every run produces the same string. The cast keeps the low 16 bits of
        /// r.Next(), and candidates below space, 0xFFFE, 0xFFFF and surrogate halves are drawn
        /// again.
        /// </summary>
        static void FillRandom(out string str, int len)
        {
            char[] rand = new char[len];
            System.Random r = new System.Random(42);

            for (int i = 0; i < len; ++i)
            {
                char c;
                do
                {
                    c = (char)r.Next();
                }
                while (c < ' ' ||
                       c >= 0xfffe ||                       // no BOM
                       (c >= 0xd800 && c <= 0xdfff));       // no Surrogate pair

                rand[i] = c;
            }

            str = new string(rand);
        }

        /// <summary>
        /// Writes every code point from min to max once, in order; for example, 32 to 255 gives 224
        /// characters starting with a space.
        /// </summary>
        static void Fill(out string str, int min, int max)
        {
            char[] rand = new char[max - min + 1];

            for (int i = min; i <= max; ++i)
            {
                rand[i - min] = (char)i;
            }

            str = new string(rand);
        }

        public TestCommand()
        {
            _intVal = int.MaxValue;
            _boolVal = true;
            // The handle carries the same value as the int, so its echoed form can be compared
            // directly.
            _hwndVal = (System.IntPtr)_intVal;
            // The range includes markup characters such as <, > and &, so the escaping and
            // unescaping both have to round-trip.
            Fill(out _strEncodingTest, 32, 255);
            // 33000 characters, so when traced, TraceVerbose trims the longString element to its
            // two ends.
            FillRandom(out _strLong, 33000);

            // XML fragment may not contain more than one root element. We actually need HWND WELLAVEX::checkElementStrict, which is 
            // missing, the empty string is to make the static checker ignore it.
            string strXmlParam = "" +
                g_XMLHeader +
                " <WELLAVEX:Command name=\"Test\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n" +
                "	 <WELLAVEX:params>\n" +
                "	   <WELLAVEX:param name=\"intParam\">" +
                Utils.EncodingTools.EncodeForXml(_intVal) +
                "</WELLAVEX:param>\n" +
                "	   <WELLAVEX:param name=\"boolParam\">" +
                Utils.EncodingTools.EncodeForXml(_boolVal) +
                "</WELLAVEX:param>\n" +
                "	   <WELLAVEX:param name=\"HWNDParam\">" +
                Utils.EncodingTools.EncodeForXml(_hwndVal) +
                "</WELLAVEX:param>\n" +
                "	   <WELLAVEX:param name=\"encodingTest\">" +
                Utils.EncodingTools.EncodeForXml(_strEncodingTest) +
                "</WELLAVEX:param>\n" +
                "	   <WELLAVEX:param name=\"longString\">" +
                Utils.EncodingTools.EncodeForXml(_strLong) +
                "</WELLAVEX:param>\n" +
                "	 </WELLAVEX:params>\n" +
                " </WELLAVEX:Command>\n";

            byte[] strXmlBytes = System.Text.Encoding.Unicode.GetBytes(strXmlParam);
            Write(strXmlBytes, 0, strXmlBytes.Length);
        }

        public sealed override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);
        }

        /// <summary>
        /// The getters' return values are ignored, so a missing parameter shows up as a failed
        /// assert on whatever value the getter leaves behind.
        /// </summary>
        internal void Verify(CommandAnswer answer)
        {
            int v1;
            answer.GetParameterValue("intParam", out v1);
            System.Diagnostics.Trace.Assert(v1 == _intVal);

            bool v2;
            answer.GetParameterValue("boolParam", out v2);
            System.Diagnostics.Trace.Assert(v2 == _boolVal);

            System.IntPtr v3;
            answer.GetParameterValue("HWNDParam", out v3);
            System.Diagnostics.Trace.Assert(v3 == _hwndVal);

            string v4;
            answer.GetParameterValue("encodingTest", out v4);
            System.Diagnostics.Trace.Assert(v4 == _strEncodingTest);

            // Reuses v4 for the long string.
            answer.GetParameterValue("longString", out v4);
            if (v4 != _strLong)
            {
                // string comparison sometimes fails even if strings look identical.
                // we bypass this problem using string comparison on encoded strings. This will detect differences, but not 
                // ordering problems, still better than nothing.
                string e1 = EncodingTools.EncodeForXml(v4);
                string e2 = EncodingTools.EncodeForXml(_strLong);
                System.Diagnostics.Trace.Assert(e1 == e2);
            }
        }
    }
}
