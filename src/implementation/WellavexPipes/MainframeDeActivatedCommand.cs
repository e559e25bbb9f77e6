/*
 * Builds a command that tells the peer whether the main frame with the given id became active or
 * inactive, and writes it as UTF-16 bytes. The activated flag chooses the command name. The
 * constructor throws for peers that fail IsSupported, so callers check first.
 */
using System;
using System.Text;


namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
  internal class MainframeDeActivatedCommand : Command
  {
    /// <summary>
    /// Check if main frame activation is supported
    /// </summary>
    /// <param name="protInfo"></param>
    /// <returns></returns>
    public static bool IsSupported(IProtocolInfo protInfo)
    {
      // Any product above 720 passes, while exactly 720 needs protocol 4 or later. So 720 with
      // protocol 3 fails, as does anything below 720.
      return (
        (protInfo.PipeProductVersion > 720) ||
        ((protInfo.PipeProductVersion == 720) && (protInfo.PipeProtocolVersion >= 4))
      );
    }

    public MainframeDeActivatedCommand(IProtocolInfo protInfo, string id, bool activated, bool restoreFocus)
    {
      string commandText = "";

      if (!IsSupported(protInfo))
      {
        throw new NotImplementedException();  
      }

      commandText += g_XMLHeader;
      commandText += " <WELLAVEX:Command name=\"" + (activated ? "MainFrameIsActive" : "MainFrameIsInactive") +
                     "\" xmlns:WELLAVEX=\"http://www.w3.org/2001/XMLSchema\">\n";

      commandText += "\t <WELLAVEX:params>\n";

      commandText += "\t   <WELLAVEX:param name=\"id\">";
      commandText += Utils.EncodingTools.EncodeForXml(id);  
      commandText += "</WELLAVEX:param>\n";

      // restoreFocus is only sent with MainFrameIsActive, and for deactivation the flag is
      // ignored.
      if (activated)
      {
        commandText += "\t   <WELLAVEX:param name=\"restoreFocus\">";
        commandText += Utils.EncodingTools.EncodeForXml(restoreFocus);
        commandText += "</WELLAVEX:param>\n";
      }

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
