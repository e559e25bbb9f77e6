/*
 * Sends command messages over the pipe and parses the replies into CommandAnswer objects. It also
 * holds the pipe protocol and product versions, exposed through IProtocolInfo. Command
 * constructors read those versions to decide which parameters to write and whether they are
 * supported, so the versions must be assigned before commands are built.
 */
using com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes;
using com.sap.nw.nwbc.wellavex_com.implementation.Utils;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;


namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    class CommandPipeClient : PipeClient, IProtocolInfo
    {
        /// <summary>
        /// Values of the name attribute on WELLAVEX:Command elements; the command classes here
        /// write the same literals. Several values differ from their constant names, such as
        /// StartOKCode, MainFrameIsActive, AppearanceSettingChanged and OpenRecordingDialog, so
        /// compare against the value, not the identifier.
        /// </summary>
        public const string CommandCreateSession = "CreateSession";
        public const string CommandNewSession = "NewSession";
        public const string CommandStartTransaction = "StartTransaction";
        public const string CommandStopTransaction = "StopTransaction";
        public const string CommandStartOkCode = "StartOKCode";
        public const string CommandSendFKey = "SendFKey";
        public const string CommandDestroySession = "DestroySession";
        public const string CommandGetSessionInfos = "GetSessionInfos";
        public const string CommandInitialize = "Initialize";
        public const string CommandSetFocus = "SetFocus";
        public const string CommandMainframeActive = "MainFrameIsActive";
        public const string CommandMainframeInactive = "MainFrameIsInactive";
        public const string CommandSubscribeHotkeys = "SubscribeHotkeys";
        public const string CommandShutdown = "Shutdown";
        public const string CommandRaiseLSAPI = "RaiseLSAPI";
        public const string CommandGetScriptingObject = "GetScriptingObject";
        public const string CommandParentForBackendSession = "ParentForBackendSession";
        public const string CommandTabChanged = "TabChanged";
        public const string CommandStartSapShortcut = "StartSapShortcut";
        public const string CommandCreateConnectionEntry = "CreateConnectionEntry";
        public const string CommandCreateShortcutEntry = "CreateShortcutEntry";
        public const string CommandModifyConnectionEntry = "ModifyConnectionEntry";
        public const string CommandModifyShortcutEntry = "ModifyShortcutEntry";
        public const string CommandMainFrameSizeMove = "MainFrameSizeMove";
        public const string CommandInitLSAPI = "InitLSAPI";
        public const string CommandAppearanceSettingsChanged = "AppearanceSettingChanged";
        public const string CommandKeepAlive = "KeepAlive";
        public const string CommandOpenScriptRecordingDialog = "OpenRecordingDialog";
        public const string CommandChangeInsertMode = "ChangeInsertMode";
        public const string CommandAiJouleIntegration = "AIJouleIntegration";
        public const string CommandTest = "Test";


        /// <summary>
        /// Both stay zero until assigned. With zero, InitCommand still writes the LSAPI parameters
        /// but skips the blocks gated on protocol 9 and 15.
        /// </summary>
        private int _pipeProtocolVersion;
        private int _pipeProductVersion;
        public int PipeProtocolVersion
        {
            get { return _pipeProtocolVersion; }
            set { _pipeProtocolVersion = value; }
        }
        public int PipeProductVersion
        {
            get { return _pipeProductVersion; }
            set { _pipeProductVersion = value; }
        }

        /// <summary>
        /// A CommandAnswer cannot be passed directly as a ref PipeAnswer, so the reference is
        /// copied into answer1 for the base send. Parse then runs on the caller's original answer
        /// object, even if the base call reassigns answer1. The whole exchange is scoped by a
        /// Footprint that is disposed at the end.
        /// </summary>
        public void SendMsg(Command msg, ref CommandAnswer answer)
        {
            using (new Footprint())
            {
                PipeAnswer answer1 = answer;
                base.SendMsg(msg, ref answer1);
                answer.Parse();
            }
        }
    }
}
