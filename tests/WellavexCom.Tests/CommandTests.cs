/*
 * Drives WellavexEnvironment's static command API against a GUI process started by the Shell
 * helper. Each test checks the effect in two places: the command strings the shell records in
 * shell.Commands, and the events each RecordingSession records. Most tests run in the same order:
 * start the shell, open a session with an id such as "C:1", call an environment method, then
 * either assert at once or poll with Shell.WaitFor when the result arrives later on the event
 * thread. Several tests hold one session's event thread to keep a second session starting, which
 * shows which commands reach only created sessions. The last two tests call the extractor helpers
 * directly, without a shell.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation;
using com.sap.nw.nwbc.util.exctractor;
using Xunit;

namespace WellavexCom.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// The URL carries a system id, a service and a transaction, plus client 100 and language
        /// EN; every session in this class is opened with it.
        /// </summary>
        private const string Url = "https://web.example/sap/bc/gui/sap/its/webgui;~sysid=ABC;~service=3200?~transaction=VA01&sap-client=100&sap-language=EN";

        /// <summary>
        /// Returns null when the event has no such value, so an absent value fails Assert.Equal
        /// rather than throwing.
        /// </summary>
        private static string Value(IWellavexEvent msg, string name) => msg.GetValue(name, out string value) ? value : null;

        [Fact]
        public async Task EntryDialogsSaveTheirEntriesAndReportThem()
        {
            using (var shell = await Shell.Start())
            {
                // The shell's form handle is the parent window for every dialog below; the later
                // calls without a parent show that each entry call then returns false.
                var parent = shell.Form.Handle;
                Assert.True(await WellavexEnvironment.CreateConnectionEntry(new WellavexEnvironment.CreateConnectionEntryParams
                    { ParentWindowHwnd = parent, WorkspaceNodeUuid = "node-1", Language = "EN", SystemId = "XYZ", MessageServer = "ms.example" }));
                // Creation is reported as a dialog event that can arrive after the awaited call
                // returns, so the test polls until exactly one event exists.
                Shell.WaitFor(() => shell.DialogEvents.Count == 1, "ConnectionEntryCreated");
                var created = shell.DialogEvents.Single();
                Assert.Equal("ConnectionEntryCreated", created.GetEventName());
                Assert.Equal("XYZ", Value(created, "name"));
                Assert.Equal("node-1", Value(created, "workspaceNodeUuid"));

                // The uuid reported for the created connection entry is what the modify call uses
                // to address that same entry.
                Assert.True(await WellavexEnvironment.ModifyConnectionEntry(parent, "EN", "XYZ test", Value(created, "uuid")));
                Assert.True(await WellavexEnvironment.CreateShortcutEntry(new WellavexEnvironment.CreateShortcutEntryParams { ParentWindowHwnd = parent, Language = "EN" }));
                // Both calls are awaited, but their events can still arrive later; waiting for a
                // count of three fixes the order created, modified, shortcut created, which the
                // indexes below rely on.
                Shell.WaitFor(() => shell.DialogEvents.Count == 3, "the other dialogs");
                var events = shell.DialogEvents.ToArray();
                Assert.Equal("ConnectionEntryModified", events[1].GetEventName());
                Assert.Equal("XYZ test", Value(events[1], "name"));
                Assert.Equal("ShortcutEntryCreated", events[2].GetEventName());

                Assert.True(await WellavexEnvironment.ModifyShortcutEntry(parent, "EN", "Mine", Value(events[2], "uuid")));
                Shell.WaitFor(() => shell.DialogEvents.Count == 4, "ShortcutEntryModified");
                Assert.Equal("Mine", Value(shell.DialogEvents.Last(), "name"));

                // Each of these four calls lacks a parent window (default params or IntPtr.Zero)
                // and returns false; the two Assert.Single checks confirm for two of them that no
                // second command went to the GUI.
                Assert.False(await WellavexEnvironment.CreateConnectionEntry(new WellavexEnvironment.CreateConnectionEntryParams { SystemId = "XYZ" }));
                Assert.False(await WellavexEnvironment.CreateShortcutEntry(new WellavexEnvironment.CreateShortcutEntryParams()));
                Assert.False(await WellavexEnvironment.ModifyConnectionEntry(IntPtr.Zero, "EN", "n", "u"));
                Assert.False(await WellavexEnvironment.ModifyShortcutEntry(IntPtr.Zero, "EN", "n", "u"));
                Assert.Single(shell.Commands, c => c.StartsWith("CreateConnectionEntry"));
                Assert.Single(shell.Commands, c => c.StartsWith("ModifyShortcutEntry"));
            }
        }

        [Fact]
        public async Task MainWindowAndFocusReachOnlyACreatedSession()
        {
            using (var shell = await Shell.Start())
            {
                var session = await shell.Open("C:1", Url);
                // Each mainframe notification carries the session id and a flag; the asserts below
                // show the flags arriving as restoreFocus=1 and enter=1.
                WellavexEnvironment.OnMainframeActivated("C:1", true);
                WellavexEnvironment.OnMainframeSizeMove("C:1", true);
                WellavexEnvironment.OnMainframeDeactivated("C:1");
                // The Rect has X 1, Y 2, width 3 and height 4, so the command carries rcLeft=1 and
                // rcBottom = Y + height = 6.
                Assert.True(WellavexEnvironment.SetFocus("C:1", FocusAction.SetLast, true, new Rect(1, 2, 3, 4)));

                Assert.Contains(shell.Commands, c => c.StartsWith("MainFrameIsActive") && c.Contains("id=C:1") && c.Contains("restoreFocus=1"));
                Assert.Contains(shell.Commands, c => c.StartsWith("MainFrameSizeMove") && c.Contains("enter=1"));
                Assert.Contains(shell.Commands, c => c.StartsWith("MainFrameIsInactive"));
                Assert.Contains(shell.Commands, c => c.StartsWith("SetFocus") && c.Contains("focusAction=10") && c.Contains("rcLeft=1") && c.Contains("rcBottom=6"));

                // Holding C:1's event thread keeps C:2 from finishing its creation, so the three
                // notifications below target a session that is still starting.
                session.HoldEventThread(new WellavexUrl(Url));
                await WellavexEnvironment.CreateSession(shell.Parameters(Url, shell.Form), new RecordingSession("C:2"), null);
                WellavexEnvironment.OnMainframeActivated("C:2", false);
                WellavexEnvironment.OnMainframeSizeMove("C:2", false);
                WellavexEnvironment.OnMainframeDeactivated("C:2");
                session.ReleaseEventThread();
                // No MainFrame command may name C:2: notifications for a session that was not yet
                // created are not sent for it.
                Assert.DoesNotContain(shell.Commands, c => c.StartsWith("MainFrame") && c.Contains("id=C:2"));
            }
        }

        [Fact]
        public async Task ASubscribedHotkeyIsPressedInsteadOfSent()
        {
            using (var shell = await Shell.Start())
            {
                var session = await shell.Open("C:1", Url);
                // Subscribing key 113 makes the session handle that key itself; the name Search
                // comes back in its event.
                session.Subscribe(new KeyDef(113, false, true, false, "Search"));

                // Both keys go in one call; only the unsubscribed key 5 is sent as a function key.
                WellavexEnvironment.SendFkey("C:1", new uint[] { 113, 5 });

                // Once key 5 has been sent, the handling of key 113 is expected to be recorded
                // already.
                Shell.WaitFor(() => session.Has("FKeySent 5"), "the other key");
                Assert.Contains("SubscribedHotkeyPressed 113 Search", session.Events);
                Assert.DoesNotContain("FKeySent 113", session.Events);
            }
        }

        [Fact]
        public async Task AnLsapiCallIsAnsweredByTheSession()
        {
            using (var shell = await Shell.Start())
            {
                var session = await shell.Open("C:1", Url);
                // Sent before InitLsapi; of the two identical OK codes, the test expects only one
                // InvokeLSAPI event at the session.
                WellavexEnvironment.SendOkCode("C:1", "/lsapi getUser");
                // The cast gives the connection type the raw value 1, which appears as
                // LSAPIConnectionType=1 in the command.
                WellavexEnvironment.InitLsapi(200, "1", (LsapiConnectionType)1, "https://login.example");
                Assert.Contains(shell.Commands, c => c.StartsWith("InitLSAPI") && c.Contains("LSAPIConnectionType=1") && c.Contains("LSAPILoginUrl=https://login.example"));

                WellavexEnvironment.SendOkCode("C:1", "/lsapi getUser");

                // The session's reply goes back to the GUI as an "InvokeLSAPI answered" command
                // carrying result=JDOE.
                Shell.WaitFor(() => shell.Commands.Any(c => c.StartsWith("InvokeLSAPI answered") && c.Contains("result=JDOE")), "the answer");
                Assert.Single(session.Events, e => e == "InvokeLSAPI getUser");
            }
        }

        [Fact]
        public async Task AppearanceAndInsertModeReachTheGui()
        {
            using (var shell = await Shell.Start())
            {
                var session = await shell.Open("C:1", Url);
                // With the default appearance settings the notification succeeds and carries
                // fontSize=100.
                Assert.True(WellavexEnvironment.NotifyAppearanceSettingsChanged());
                Assert.Contains(shell.Commands, c => c.StartsWith("AppearanceSettingChanged") && c.Contains("fontSize=100"));

                // CurrentAccSettings is a settable delegate, so the test replaces the source of
                // the settings; the next notification must carry its theme.
                WellavexEnvironment.CurrentAccSettings = () => new AccSettings { Theme = "bluecrystal", FontSize = 100, IsAccMode = true };
                Assert.True(WellavexEnvironment.NotifyAppearanceSettingsChanged());
                Assert.Contains(shell.Commands, c => c.StartsWith("AppearanceSettingChanged") && c.Contains("theme=bluecrystal") && c.Contains("accessibilityMode=0"));

                // Insert mode reaches the session as an event with the flag written as 1.
                WellavexEnvironment.ChangeInsertMode("C:1", true);

                Shell.WaitFor(() => session.Has("InsertModeChanged 1"), "InsertModeChanged");
            }
        }

        [Fact]
        public async Task OldGuiVersionsGetNoCommandsTheyDoNotKnow()
        {
            // Starting with -protocol 13 makes the GUI report protocol 13; at that version the
            // appearance notification returns false and neither command is sent.
            using (var shell = await Shell.Start("-protocol 13"))
            {
                await shell.Open("C:1", Url);
                Assert.False(WellavexEnvironment.NotifyAppearanceSettingsChanged());
                WellavexEnvironment.OpenScriptRecordingDialog("C:1");
                Assert.DoesNotContain(shell.Commands, c => c.StartsWith("AppearanceSettingChanged") || c.StartsWith("OpenRecordingDialog"));
            }
        }

        [Fact]
        public async Task TheAssistantButtonGoesToIdleSessionsAtOnceAndToOthersWhenReady()
        {
            using (var shell = await Shell.Start())
            {
                var created = await shell.Open("C:1", Url);
                // C:1's held event thread leaves C:2 in its starting state while the assistant
                // information arrives.
                created.HoldEventThread(new WellavexUrl(Url));
                var starting = new RecordingSession("C:2");
                await WellavexEnvironment.CreateSession(shell.Parameters(Url, shell.Form), starting, null);

                // TriStateMode.On is sent as showJouleButton=1.
                WellavexEnvironment.JouleBootstrapInfoIsAvailable(new WellaVexAiJouleIntegration { ShowJouleButton = TriStateMode.On });

                // Only the created session gets the command at once; the starting session gets it
                // after C:1's event thread is released and C:2 finishes starting.
                Assert.Contains(shell.Commands, c => c.StartsWith("AIJouleIntegration") && c.Contains("id=C:1") && c.Contains("showJouleButton=1"));
                Assert.DoesNotContain(shell.Commands, c => c.StartsWith("AIJouleIntegration") && c.Contains("id=C:2"));
                created.ReleaseEventThread();
                Shell.WaitFor(() => shell.Commands.Any(c => c.StartsWith("AIJouleIntegration") && c.Contains("id=C:2")), "the started session");

                // The /joule OK code comes back to C:2 as an AIJouleBtnClick event.
                WellavexEnvironment.SendOkCode("C:2", "/joule");
                Shell.WaitFor(() => starting.Has("AIJouleBtnClick"), "the click");
            }
        }

        [Fact]
        public async Task KeepAliveAndTheRecordingDialogReachTheGui()
        {
            using (var shell = await Shell.Start())
            {
                var session = await shell.Open("C:1", Url);

                // KeepAlive reaches the session as UserIsActive, after which the session's
                // remaining auto-logout time reads 3600.
                WellavexEnvironment.KeepAlive("C:1");
                WellavexEnvironment.OpenScriptRecordingDialog("C:1");

                Shell.WaitFor(() => session.Has("UserIsActive"), "the kept session");
                Assert.Equal(3600, session.AutoLogOutTimeRemaining);
                // The recording dialog command carries only the session id.
                Assert.Contains(shell.Commands, c => c == "OpenRecordingDialog id=C:1");
            }
        }

        [Fact]
        public async Task TheScriptingEngineIsAskedForOnlyWhileExtractionIsAllowed()
        {
            using (var shell = await Shell.Start())
            {
                var session = await shell.Open("C:1", Url);
                var environment = WellavexEnvironment.INSTANCE;

                // the engine is reached through COM, which Mono lacks
                Assert.ThrowsAny<Exception>(() => environment.GetGuiSessionObject("C:1", session.MainFrameWindowHandle));
                // The command asking the GUI for the scripting object is sent before the COM step
                // fails, so it is recorded exactly once.
                Assert.Contains(shell.Commands, c => c == "GetScriptingObject id=C:1");

                // After extraction is disabled, both the session-object lookup and the dynpro
                // extraction yield null without sending another GetScriptingObject command.
                environment.DisableDataExtraction();
                Assert.Null(environment.GetGuiSessionObject("C:1", session.MainFrameWindowHandle));
                environment.ExtractDynproData("C:1", session.MainFrameWindowHandle, new System.Collections.Generic.List<WellaVexTagData> { new WellaVexTagData { ScriptId = "wnd[0]/usr/txtA" } }, out var result);
                Assert.Null(result);
                Assert.Single(shell.Commands, c => c.StartsWith("GetScriptingObject"));
            }
        }

        [Fact]
        public void FieldIdsSplitIntoElementAndProperty()
        {
            // Both outputs are ref parameters and are overwritten by each call.
            string field = null, property = null;
            // The last dot separates element and property: "ctxtRMMG1-MATNR.Text" gives the field
            // without ".Text" and the property Text.
            WellavexExtractor.SplitFieldIdAndProperty("wnd[0]/usr/ctxtRMMG1-MATNR.Text", ref field, ref property);
            Assert.Equal("wnd[0]/usr/ctxtRMMG1-MATNR", field);
            Assert.Equal("Text", property);
            // When a slash follows the dot, the whole id stays the field and the property falls
            // back to Text.
            WellavexExtractor.SplitFieldIdAndProperty("wnd[0]/usr/tbl.X/txtA", ref field, ref property);
            Assert.Equal("wnd[0]/usr/tbl.X/txtA", field);
            Assert.Equal("Text", property);
            // Selected is taken as written, so the split is not limited to Text.
            WellavexExtractor.SplitFieldIdAndProperty("wnd[0]/usr/chkB.Selected", ref field, ref property);
            Assert.Equal("Selected", property);
        }

        [Fact]
        public void ExtractedValuesAreConvertedOnlyWithADataElement()
        {
            // DataElement is set, so the extracted external value needs converting to an internal
            // value.
            var tag = new WellaVexTagData { ScriptId = "wnd[0]/usr/txtA.Text", DataElement = "MATNR", TagId = "material" };
            var value = new WellavexEnvironment.ExtractedFieldData(tag) { ExternalValue = new WellavexExtractor.ExtractedValue("Text", "42") };
            Assert.Equal("Text", value.PropertyName);
            // ConversionNeeded is true while Converted stays false until InternalValue is set;
            // until then Value returns the external data 42.
            Assert.True(value.ConversionNeeded);
            Assert.False(value.Converted);
            Assert.Equal("42", value.Value.Data);

            // Once an internal value exists, Converted turns true and Value switches to it:
            // 000042.
            value.InternalValue = new WellavexExtractor.ExtractedValue("Text", "000042");
            Assert.True(value.Converted);
            Assert.Equal("000042", value.Value.Data);

            // An empty string array needs no conversion, and Converted is then null rather than
            // false.
            var empty = new WellavexEnvironment.ExtractedFieldData(tag) { ExternalValue = new WellavexExtractor.ExtractedValue("Text", new string[0]) };
            Assert.False(empty.ConversionNeeded);
            Assert.Null(empty.Converted);
            // Without a data element, even non-empty data needs no conversion.
            var plain = new WellavexEnvironment.ExtractedFieldData(new WellaVexTagData { ScriptId = "wnd[0]/usr/txtB" }) { ExternalValue = value.ExternalValue };
            Assert.False(plain.ConversionNeeded);

            var list = new WellavexEnvironment.ExtractedFieldDataList { value };
            // Clone creates new value objects instead of sharing them, and the list's text form is
            // TagId=internal data: material=000042.
            var copy = (WellavexEnvironment.ExtractedFieldDataList)list.Clone();
            Assert.NotSame(value.InternalValue, copy[0].InternalValue);
            Assert.Equal("material=000042", copy.ToString());
        }
    }
}
