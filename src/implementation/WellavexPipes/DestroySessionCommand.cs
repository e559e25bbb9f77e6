/*
 * Builds a DestroySession XML command carrying one XML-encoded session id and writes it as UTF-16
 * bytes through the base Command during construction.
 */
using System.Text;

using com.sap.nw.nwbc.wellavex_com.implementation;


namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
  internal class DestroySessionCommand : Command
  {
    public DestroySessionCommand(string sessionId)
    {
      string commandText = "";

      commandText += g_XMLHeader;
      commandText += " <WELLAVEX:Command name=\"DestroySession\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";

      commandText += "\t <WELLAVEX:params>\n";

      commandText += "\t   <WELLAVEX:param name=\"id\">";
      commandText += Utils.EncodingTools.EncodeForXml(sessionId);
      commandText += "</WELLAVEX:param>\n";

      commandText += "\t </WELLAVEX:params>\n";
      commandText += " </WELLAVEX:Command>\n";

      byte[] cmdData = Encoding.Unicode.GetBytes(commandText);

      Write(cmdData, 0, cmdData.Length);
    }

    /// <summary>
    /// Sealed and only delegating, so the Write called from the constructor cannot run an override
    /// from a further derived class.
    /// </summary>
    public sealed override void Write(byte[] buffer, int offset, int count)
    {
      base.Write(buffer, offset, count);
    }

  }
}
