using System.IO;
using System.Text;

namespace com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes
{
    /// <summary>
    /// One document sent over a pipe: commands build their text in the constructor and write it
    /// as UTF-16 bytes.
    /// </summary>
    class PipeMessage : PipeBuffer
    {
        /// <summary>
        /// Set once the answer to this message has been written back.
        /// </summary>
        public bool WasAnswered { get; internal set; }

        /// <summary>
        /// Reads one whole document from the stream into <paramref name="target"/>: the pipes are
        /// byte streams, so a document ends where its root element is closed. False when the peer
        /// closed the pipe first.
        /// </summary>
        internal static bool ReadDocument(Stream stream, PipeBuffer target)
        {
            var chunk = new byte[8192];
            string closingTag = null;
            while (true)
            {
                int count = stream.Read(chunk, 0, chunk.Length);
                if (count <= 0)
                {
                    return false;
                }
                target.Write(chunk, 0, count);

                string text = Encoding.Unicode.GetString(target.GetBuffer(), 0, (int)target.Length & ~1);
                if (closingTag == null)
                {
                    int root = text.IndexOf(XML_NS_OP);
                    int end = root < 0 ? -1 : text.IndexOfAny(new[] { ' ', '>', '\t', '\n', '\r' }, root);
                    if (end < 0)
                    {
                        continue;
                    }
                    closingTag = XML_NS_CL + text.Substring(root + XML_NS_OP.Length, end - root - XML_NS_OP.Length) + ">";
                }
                if (text.Contains(closingTag))
                {
                    return true;
                }
            }
        }
    }

    /// <summary>
    /// An answer read from a pipe.
    /// </summary>
    class PipeAnswer : PipeResultMessage
    {
        /// <summary>
        /// True when the answer carries parameters beyond hr and the error description.
        /// </summary>
        public bool ContainsAdditionalExtraParams { get; set; }
    }
}
