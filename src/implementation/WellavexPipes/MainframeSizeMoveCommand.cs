/*
 * Builds a MainFrameSizeMove command carrying a main frame id and the enter flag, and writes it as
 * UTF-16 bytes. Peers failing IsSupported make the constructor throw before anything is written.
 */
using System;
using System.Text;


namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
  internal class MainframeSizeMoveCommand : Command
  {
    /// <summary>
    /// Check if Size/Move is supported
    /// </summary>
    /// <param name="protInfo"></param>
    /// <returns></returns>
    public static bool IsSupported(IProtocolInfo protInfo)
    {
      // Products above 740 always pass, while product 740 needs protocol 18 or later. So 740 with
      // protocol 17 fails, as does any lower product even with a high protocol.
      return (
        (protInfo.PipeProductVersion > 740) ||
        ((protInfo.PipeProductVersion == 740) && (protInfo.PipeProtocolVersion >= 18))
      );
    }

    public MainframeSizeMoveCommand(IProtocolInfo protInfo, string id, bool enter)
    {
      string commandText = "";

      // Throwing NotImplementedException here means callers must test IsSupported before
      // constructing.
      if (!IsSupported(protInfo))
      {
        throw new NotImplementedException();  
      }

      commandText += g_XMLHeader;
      commandText += " <WELLAVEX:Command name=\"MainFrameSizeMove\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";

      commandText += "\t <WELLAVEX:params>\n";

      commandText += "\t   <WELLAVEX:param name=\"id\">";
      commandText += Utils.EncodingTools.EncodeForXml(id);  
      commandText += "</WELLAVEX:param>\n";

      commandText += "\t   <WELLAVEX:param name=\"enter\">";
      commandText += Utils.EncodingTools.EncodeForXml(enter);
      commandText += "</WELLAVEX:param>\n";

      commandText += "\t </WELLAVEX:params>\n";
      commandText += " </WELLAVEX:Command>\n";

      byte[] cmdData = Encoding.Unicode.GetBytes(commandText);

      Write(cmdData, 0, cmdData.Length);
    }

    public sealed override void Write(byte[] buffer, int offset, int count)
    {
      base.Write(buffer, offset, count);
    }
  }

}
