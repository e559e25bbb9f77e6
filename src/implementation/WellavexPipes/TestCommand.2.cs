/*
 * Builds a Test command whose parameters are chosen to exercise the encoding round trip, and
 * checks the peer's answer against them. The constructor stores known values in readonly fields:
 * the largest int, true, a handle made from that int, every character from 32 to 255, and 33000
 * pseudo-random characters. It sends these as XML, and Verify later reads the same parameters back
 * from a CommandAnswer and asserts each one matches. There is no IsSupported check.
 */
using System;
using System.Text;
using System.Diagnostics;

using com.sap.nw.nwbc.wellavex_com.implementation.Utils;

namespace com.sap.nw.nwbc.wellavex_com.implementation
{
	namespace WellavexPipes
	{
        class TestCommand : Command
        {
            readonly string _strEncodingTest;
            readonly string _strLong;
            readonly int _intVal;
            readonly bool _boolVal;
            readonly IntPtr _hwndVal;

            /// <summary>
            /// Uses the fixed seed 42, so the same string is produced on every run.
            /// </summary>
            static private void FillRandom(out string str, int len)
            {
                char[] chars = new char[len];
                Random r = new Random(42);
                for (int j = 0; j < len; j++)
                {
                    char c;
                    do
                    {
                        // Next returns a non-negative int, and the cast keeps only its low 16
                        // bits.
                        c = (char)r.Next();
                    }
                    while (c < 32 || c >= 0xfffe || (c >= 0xd800 && c <= 0xdfff));
                    chars[j] = c;
                }
                str = new string(chars);
            }

            /// <summary>
            /// Fills an inclusive range. For min 32 and max 255 the array holds 255 - 32 + 1 = 224
            /// characters, from space up to ÿ.
            /// </summary>
            static private void Fill(out string str, int min, int max)
            {
                char[] chars = new char[max - min + 1];
                for (int j = min; j <= max; j++)
                {
                    chars[j - min] = (char)j;
                }
                str = new string(chars);
            }

            public TestCommand()
            {
                string xml = "";
                _intVal = Int32.MaxValue;
                _boolVal = true;
                // Cast from the int, so the handle value is 0x7FFFFFFF and compares equal in
                // Verify on both 32- and 64-bit processes.
                _hwndVal = (IntPtr)_intVal;
                Fill(out _strEncodingTest, 32, 255);
                // 33000 characters at two bytes each give about 66000 bytes of UTF-16 for this
                // param alone.
                FillRandom(out _strLong, 33000);

                xml += g_XMLHeader;
                xml += @" <WELLAVEX:Command name=""Test"" xmlns:WELLAVEX=""http://www.w3.org/2001/XMLSchema"">";
                xml += "\n";

                xml += @"	 <WELLAVEX:params>";
                xml += "\n";

                // The cast to long selects the long overload of EncodeForXml.
                xml += @"	   <WELLAVEX:param name=""intParam"">"; xml += EncodingTools.EncodeForXml((long)_intVal); xml += "</WELLAVEX:param>";
                xml += "\n";

                xml += @"	   <WELLAVEX:param name=""boolParam"">"; xml += EncodingTools.EncodeForXml(_boolVal); xml += "</WELLAVEX:param>";
                xml += "\n";

                xml += @"	   <WELLAVEX:param name=""HWNDParam"">"; xml += EncodingTools.EncodeForXml(_hwndVal); xml += "</WELLAVEX:param>";
                xml += "\n";


                xml += @"	   <WELLAVEX:param name=""encodingTest"">"; xml += EncodingTools.EncodeForXml(_strEncodingTest); xml += "</WELLAVEX:param>";
                xml += "\n";

                xml += @"	   <WELLAVEX:param name=""longString"">"; xml += EncodingTools.EncodeForXml(_strLong); xml += "</WELLAVEX:param>";
                xml += "\n";

                xml += @"	 </WELLAVEX:params>";
                xml += "\n";

                xml += @" </WELLAVEX:Command>";
                xml += "\n";

                byte[] encodedBuffer = Encoding.Unicode.GetBytes(xml);
                Write(encodedBuffer, 0, encodedBuffer.Length);
            }

            sealed public override void Write(byte[] buffer, int offset, int count)
            {
                base.Write(buffer, offset, count);
            }

            /// <summary>
            /// The results of GetParameterValue are ignored, so a missing param shows up only as a
            /// failed assertion on whatever value the out argument was left with.
            /// </summary>
            internal void Verify(CommandAnswer answer)
            {
                int intParam; bool boolParam; IntPtr hwndParam;
                string strParam;


                answer.GetParameterValue("intParam", out intParam);
                // Trace.Assert is checked in release builds as well, unlike Debug.Assert.
                Trace.Assert(intParam == _intVal);

                answer.GetParameterValue("boolParam", out boolParam);
                Trace.Assert(boolParam == _boolVal);

                answer.GetParameterValue("HWNDParam", out hwndParam);
                Trace.Assert(hwndParam == _hwndVal);

                answer.GetParameterValue("encodingTest", out strParam);
                Trace.Assert(strParam == _strEncodingTest);

                answer.GetParameterValue("longString", out strParam);
                // When the long strings differ, both are encoded and compared again, so two
                // strings that differ but encode to the same XML text still pass.
                if (strParam != _strLong)
                {
                    string Str1 = EncodingTools.EncodeForXml(strParam);
                    string Str2 = EncodingTools.EncodeForXml(_strLong);
                    Trace.Assert(Str1 == Str2);
                }
            }
        }
     }
}
