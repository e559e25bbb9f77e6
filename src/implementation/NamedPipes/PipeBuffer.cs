/*
 * Holds an XML message as UTF-16 bytes in memory and writes it to the trace log, with cookie and
 * password values masked before anything is logged. TraceVerbose runs only at the verbose trace
 * level and also shortens a long test string. TraceError always logs and masks through a single
 * regular expression. Subclasses build their messages on the g_XMLHeader prefix, which declares
 * the same UTF-16 encoding that the bytes are decoded with here.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes
{
    /// <summary>
    /// As a MemoryStream, ToArray and Length reflect everything written so far, whatever the
    /// current position is.
    /// </summary>
    class PipeBuffer : MemoryStream
    {
        protected const string XML_NS = "WELLAVEX:";
        protected const string XML_NS_DECL = "xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\"";
        protected const string XML_NS_OP = "<" + XML_NS;
        protected const string XML_NS_CL = "</" + XML_NS;

        public void TraceVerbose(string prefix)
        {
            // Below the verbose trace level, nothing is decoded or logged.
            if (LogInfrastructure.TraceLevel < TraceLevels.Verbose) { return; }

            byte[] buffer = ToArray();
            string content = Encoding.Unicode.GetString(buffer);
            Log.Verbose(prefix + "[", this.Length, " bytes]:");
            Log.Verbose("------");

            // cut pw
            const string key1 = "name=\"cookie\"";
            // Only the first cookie element is masked. The text from just after its '>' up to the
            // next '<' becomes *****, so name="cookie">abc</ turns into name="cookie">*****</.
            int pos = content.IndexOf(key1);
            if (pos >= 0)
            {
                int pos1 = content.IndexOf('>', pos);
                int pos2 = content.IndexOf('<', pos1);
                if (pos1 >= 0)
                {
                    content = content.Substring(0, pos1 + 1) + "*****" + content.Substring(pos2);
                }
            }
            const string key2 = "name=\"password\"";
            pos = content.IndexOf(key2);
            if (pos >= 0)
            {
                int pos1 = content.IndexOf('>', pos);
                int pos2 = content.IndexOf('<', pos1);
                if (pos1 >= 0)
                {
                    content = content.Substring(0, pos1 + 1) + "*****" + content.Substring(pos2);
                }
            }
            const string key4 = "name=\"longString\"";
            pos = content.IndexOf(key4);
            if (pos >= 0)
            {
                int pos1 = content.IndexOf('>', pos);
                int pos2 = content.IndexOf('<', pos1);
                if (pos1 >= 0 && pos2 - pos1 > 40)
                {
                    // Keeps only the first 19 and last 20 characters of a long test string so
                    // the trace stays short.
                    content = content.Substring(0, pos1 + 20) + "..." + content.Substring(pos2 - 20);
                }
            }

            Log.Verbose(content);
            Log.Verbose("------");
        }


        /// <summary>
        /// Logs the whole buffer with the cookie and password values masked.
        /// </summary>
        protected void TraceError(string prefix)
        {
            byte[] buffer = ToArray();
            // Group 1 keeps the attribute through the closing '>', and the text that follows up to
            // the next '<' is replaced. This happens for every cookie or password element in the
            // buffer, so name="password" x="1">secret< becomes name="password" x="1">*****<.
            string content = Regex.Replace(Encoding.Unicode.GetString(buffer), "(name=\"(cookie|password)\"[^>]*>)[^<]*", "$1*****");
            Log.Error(prefix + "[", this.Length, " bytes]:");
            Log.Error("------");
            Log.Error(content);
            Log.Error("------");
        }


        /// <summary>
        /// Declares UTF-16, which matches the Encoding.Unicode bytes that commands write after it
        /// and that the trace methods decode.
        /// </summary>
        protected string g_XMLHeader = "<?xml version=\"1.0\" encoding=\"UTF-16\" ?>\n";
    }
}
