// Stand-in for the external GUI program, for machines that do not have it. It speaks the pipe
// protocol as the component writes and reads it: it connects to the component's event pipe,
// serves its own command pipe, answers every command with hr and raises the events that follow
// from the commands it got. Each session is an X11 window, a child of the parent window handle it
// was sent. Transactions and OK codes stand for what a user does in its windows: transaction
// POPUP opens a modal popup over the current screen (F12 closes it), WAIT keeps its request running until
// StopTransaction, "/h" switches the debugger on, "/tabout" leaves its last field, "/o" with a
// transaction opens a new window of the session's connection by itself, "/b" with a transaction
// announces a backend session that waits for its parent, "/lsapi" with a function calls the
// shell through LSAPI once it is set up, "/joule" clicks the assistant button while it is shown,
// a subscribed hotkey sent as a key is pressed, "/nex" ends the program. Entry dialogs save the
// entry they are given in entries.txt beside the program. Each command is printed with its
// params. "-protocol N" reports an older protocol version. "-install" registers its folder as the GUI program's installation on this machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace WellavexGui
{
    internal class Session
    {
        public string Id;
        public IntPtr Window, Popup;
        public string SystemId, Host, Client, User, Language;
        public int Mode;
        public string Transaction = "S000";
        public bool Busy;
        public bool Joule;
        public readonly Dictionary<string, string> Hotkeys = new Dictionary<string, string>();

        public string Program => Transaction == "S000" ? "SAPMSYST" : "SAPM" + Transaction;
        public int ScreenNo => Transaction == "S000" ? 40 : 100;
        public string Title => Transaction == "S000" ? "Start menu" : "Transaction " + Transaction;
    }

    internal static class Program
    {
        private const string Xmlns = "http://www.w3.org/2001/XMLSchema";
        private const string InstallationKey = "SOFTWARE\\Wellavex";
        private const string VersionFile = "sapfront.dll";
        private const int AutoLogoutTime = 3600;

        private static NamedPipeClientStream _events;
        private static readonly BlockingCollection<Action> Pending = new BlockingCollection<Action>();
        private static readonly List<Session> Sessions = new List<Session>();
        private static readonly List<Session> BackendSessions = new List<Session>();
        private static IntPtr _display;
        private static readonly X11.ErrorHandler IgnoreErrors = (d, e) => 0;
        private static bool _ending;
        private static string _lsapiVersion;

        /// <summary>
        /// The events a command raises, held back until its answer is written.
        /// </summary>
        [ThreadStatic] private static List<Action> _raisedByCommand;

        /// <summary>
        /// Set by DestroySession until the component has answered its SessionDestroyed.
        /// </summary>
        private static ManualResetEventSlim _teardown;

        private static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "-install")
            {
                return Install();
            }

            string pipe = null, token = null, protocol = "31";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-pipe") pipe = args[++i];
                else if (args[i] == "-token") token = args[++i];
                else if (args[i] == "-protocol") protocol = args[++i];
                else pipe = args[i];
            }

            X11.XInitThreads();
            _display = X11.XOpenDisplay(IntPtr.Zero);
            X11.XSetErrorHandler(IgnoreErrors);

            _events = new NamedPipeClientStream(".", pipe, PipeDirection.InOut);
            _events.Connect(30000);
            string commandPipe = "command_" + Guid.NewGuid().ToString("N");
            var server = new NamedPipeServerStream(commandPipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
            new Thread(() => ServeCommands(server)) { IsBackground = true }.Start();

            Raise("UpAndRunning", null, P("CommandPipe", commandPipe), P("version", protocol), P("productVersion", "810"),
                P("token", token), P("isMultiMonitorDpiAware", "0"));

            // Events go out one at a time from this thread, each waiting for its answer, so that
            // commands are answered meanwhile.
            try
            {
                foreach (var send in Pending.GetConsumingEnumerable())
                {
                    send();
                }
            }
            catch (IOException)
            {
            }
            return 0;
        }

        private static int Install()
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            string dir = Path.GetDirectoryName(exe);
            File.Copy(exe, Path.Combine(dir, VersionFile), true);
            using (var key = Registry.LocalMachine.CreateSubKey(InstallationKey))
            {
                key.SetValue("InstallDir", dir);
            }
            Console.WriteLine("Registered " + dir);
            return 0;
        }

        private static KeyValuePair<string, string> P(string name, object value)
        {
            return new KeyValuePair<string, string>(name, Convert.ToString(value));
        }

        // ---- documents

        private static string Document(string root, string name, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            var text = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-16\" ?>\n");
            text.Append(" <WELLAVEX:").Append(root).Append(" name=\"").Append(name).Append("\" xmlns:WELLAVEX=\"").Append(Xmlns).Append("\">\n");
            text.Append("\t <WELLAVEX:params>\n");
            foreach (var p in parameters)
            {
                text.Append("\t   <WELLAVEX:param name=\"").Append(p.Key).Append("\">").Append(SecurityElement.Escape(p.Value ?? "")).Append("</WELLAVEX:param>\n");
            }
            text.Append("\t </WELLAVEX:params>\n </WELLAVEX:").Append(root).Append(">\n");
            return text.ToString();
        }

        private static void Write(Stream stream, string document)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(document);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// One document, up to the closing tag of its root; null when the pipe was closed.
        /// </summary>
        private static string Read(Stream stream, string root)
        {
            var buffer = new MemoryStream();
            var chunk = new byte[8192];
            string end = "</WELLAVEX:" + root + ">";
            while (true)
            {
                int count = stream.Read(chunk, 0, chunk.Length);
                if (count <= 0)
                {
                    return null;
                }
                buffer.Write(chunk, 0, count);
                string text = Encoding.Unicode.GetString(buffer.GetBuffer(), 0, (int)buffer.Length & ~1);
                if (text.Contains(end))
                {
                    return text;
                }
            }
        }

        private static string Name(string document, out Dictionary<string, string> parameters)
        {
            var xml = new XmlDocument();
            xml.LoadXml(document);
            parameters = new Dictionary<string, string>();
            foreach (XmlElement param in xml.GetElementsByTagName("param", Xmlns))
            {
                parameters[param.GetAttribute("name")] = param.InnerText;
            }
            return xml.DocumentElement.GetAttribute("name");
        }

        // ---- events

        /// <summary>
        /// Queues an event; <paramref name="answered"/> gets the params of the component's answer.
        /// </summary>
        private static void Raise(string name, Action<Dictionary<string, string>> answered, params KeyValuePair<string, string>[] parameters)
        {
            Action send = () =>
            {
                Write(_events, Document("Event", name, parameters));
                string answer = Read(_events, "EventResult");
                if (answer == null)
                {
                    throw new IOException("event pipe closed");
                }
                Name(answer, out var answerParams);
                answered?.Invoke(answerParams);
            };
            if (_raisedByCommand != null)
            {
                _raisedByCommand.Add(send);
            }
            else if (!Pending.IsAddingCompleted)
            {
                Pending.Add(send);
            }
        }

        private static void RaiseFor(Session s, string name, params KeyValuePair<string, string>[] parameters)
        {
            Raise(name, null, new[] { P("ID", s.Id) }.Concat(parameters).ToArray());
        }

        /// <summary>
        /// A request of a session: it starts, leads to <paramref name="transaction"/> and ends.
        /// </summary>
        private static void Request(Session s, string transaction)
        {
            s.Busy = true;
            RaiseFor(s, "RequestStarted");
            if (transaction != "POPUP")
            {
                s.Transaction = transaction;
            }
            else if (s.Popup == IntPtr.Zero)
            {
                // over the current screen
                s.Popup = CreateWindow(s.Window);
            }
            if (transaction != "WAIT")
            {
                EndRequest(s);
            }
        }

        private static void EndRequest(Session s)
        {
            s.Busy = false;
            RaiseFor(s, "RequestEnded", P("transaction", s.Transaction), P("title", s.Title), P("program", s.Program),
                P("screenNo", s.ScreenNo), P("systemID", s.SystemId), P("host", s.Host), P("client", s.Client), P("user", s.User),
                P("language", s.Language), P("mode", s.Mode), P("isModal", s.Popup != IntPtr.Zero ? "1" : "0"), P("hwndModal", s.Popup), P("isLoginScreen", "0"),
                P("titlePrefix", s.SystemId + "(" + s.Mode + ")/" + s.Client), P("systemPopupIsActive", "0"), P("AutoLogoutTime", AutoLogoutTime));
        }

        /// <summary>
        /// Opens a session's window in <paramref name="parent"/> (top level for 0) and announces
        /// it; the component's answer gives its ID, and the start screen follows.
        /// </summary>
        private static Session Open(IntPtr parent, string systemId, string host, string client, string user, string language, string transaction, bool sameConnection)
        {
            // a server reports its host name without the domain
            var s = new Session { SystemId = systemId, Host = host?.Split('.')[0], Client = client, User = user, Language = language, Mode = 1 };
            lock (Sessions)
            {
                if (sameConnection)
                {
                    s.Mode = Sessions.Count(o => o.SystemId == systemId && o.Client == client && o.User == user) + 1;
                }
                Sessions.Add(s);
            }
            s.Window = CreateWindow(parent);
            Raise("SessionCreated", answer =>
            {
                lock (Sessions)
                {
                    answer.TryGetValue("ID", out s.Id);
                    Monitor.PulseAll(Sessions);
                }
                Request(s, "S000");
                if (!string.IsNullOrEmpty(transaction) && transaction != "S000")
                {
                    Request(s, transaction);
                }
            }, P("hwndMainFrame", s.Window), P("hr", 0));
            return s;
        }

        // ---- commands

        private static void ServeCommands(NamedPipeServerStream server)
        {
            try
            {
                server.WaitForConnection();
                string document;
                while ((document = Read(server, "Command")) != null)
                {
                    string name = Name(document, out var p);
                    Console.WriteLine(name + string.Concat(p.Select(x => " " + x.Key + "=" + x.Value)));
                    var answer = new List<KeyValuePair<string, string>> { P("hr", 0) };
                    _raisedByCommand = new List<Action>();
                    Action after = Handle(name, p, answer);
                    Write(server, Document("Command", name, answer));
                    foreach (var send in _raisedByCommand.Where(_ => !Pending.IsAddingCompleted))
                    {
                        Pending.Add(send);
                    }
                    _raisedByCommand = null;
                    _teardown?.Wait(TimeSpan.FromSeconds(10));
                    _teardown = null;
                    if (_ending)
                    {
                        Pending.CompleteAdding();
                    }
                    if (after != null)
                    {
                        after();
                        return;
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                Pending.CompleteAdding();
            }
        }

        private static Session Find(Dictionary<string, string> p, string name = "id")
        {
            p.TryGetValue(name, out string id);
            lock (Sessions)
            {
                // an ID comes with the answer to its SessionCreated, which can still be on its way
                Session found;
                while ((found = Sessions.FirstOrDefault(s => s.Id != null && s.Id == id)) == null && Sessions.Any(s => s.Id == null)
                    && Monitor.Wait(Sessions, 2000))
                {
                }
                return found;
            }
        }

        private static string Get(Dictionary<string, string> p, string name)
        {
            return p.TryGetValue(name, out string value) ? value : null;
        }

        private static IntPtr Handle(Dictionary<string, string> p, string name)
        {
            return long.TryParse(Get(p, name), out long handle) ? new IntPtr(handle) : IntPtr.Zero;
        }

        /// <summary>
        /// Acts on one command and fills its answer; returns what to do after a last answer.
        /// </summary>
        private static Action Handle(string name, Dictionary<string, string> p, List<KeyValuePair<string, string>> answer)
        {
            Session s = Find(p);
            switch (name)
            {
                case "CreateSession" when string.IsNullOrEmpty(Get(p, "host")):
                    // no server to connect to
                    Raise("SessionCreated", null, P("hwndMainFrame", 0), P("hr", unchecked((int)0x80004005)));
                    break;
                case "CreateSession":
                    Open(Handle(p, "parentalHWND"), Get(p, "systemID"), Get(p, "host"), Get(p, "client"), Get(p, "user"),
                        Get(p, "language"), Get(p, "transaction"), Get(p, "reuseConnection") == "1");
                    break;
                case "NewSession":
                    if (s != null) OpenBeside(s, Handle(p, "parentalHWND"), "S000");
                    break;
                case "ParentForBackendSession":
                    int.TryParse(Get(p, "index"), out int index);
                    lock (BackendSessions)
                    {
                        if (index < BackendSessions.Count && BackendSessions[index] != null)
                        {
                            OpenBeside(BackendSessions[index], Handle(p, "hwndParentWindow"), BackendSessions[index].Transaction);
                            BackendSessions[index] = null;
                        }
                    }
                    break;
                case "TabChanged":
                    Show(Find(p, "sessionIdToHide"), false);
                    Show(Find(p, "sessionIdToShow"), true);
                    break;
                case "StartSapShortcut":
                    var shortcut = File.ReadAllLines(Get(p, "shortcutPath")).Select(l => l.Split(new[] { '=' }, 2)).Where(l => l.Length == 2)
                        .GroupBy(l => l[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
                    Open(Handle(p, "parentHandle"), Get(shortcut, "System"), Get(shortcut, "Host"), Get(shortcut, "Client"), Get(shortcut, "User"),
                        Get(shortcut, "Language"), Get(shortcut, "Command"), false);
                    break;
                case "StartTransaction":
                    if (s != null) Request(s, Get(p, "transaction"));
                    break;
                case "StartOKCode":
                    if (s != null) OkCode(s, Get(p, "okcode"));
                    break;
                case "SendFKey":
                    if (s != null) Keys(s, p);
                    break;
                case "StopTransaction":
                    if (s != null)
                    {
                        s.Transaction = "S000";
                        EndRequest(s);
                    }
                    break;
                case "DestroySession":
                    if (s != null)
                    {
                        lock (Sessions) Sessions.Remove(s);
                        X11.XDestroyWindow(_display, s.Window);
                        X11.XFlush(_display);
                        // the teardown is reported before the next command is read
                        var teardown = _teardown = new ManualResetEventSlim();
                        Raise("SessionDestroyed", _ => teardown.Set(), P("ID", s.Id), P("hr", 0));
                    }
                    break;
                case "GetSessionInfos":
                    if (s != null)
                    {
                        answer.AddRange(new[] { P("transaction", s.Transaction), P("title", s.Title), P("status", s.Busy ? "busy" : "idle"),
                            P("client", s.Client), P("systemMessage", ""), P("language", s.Language), P("systemID", s.SystemId),
                            P("modeNumber", s.Mode), P("user", s.User) });
                    }
                    break;
                case "SubscribeHotkeys":
                    if (s != null)
                    {
                        int.TryParse(Get(p, "noOfKeys"), out int keys);
                        s.Hotkeys.Clear();
                        for (int i = 0; i < keys; i++) s.Hotkeys[Get(p, "keyCode#" + i)] = Get(p, "description#" + i);
                    }
                    break;
                case "InitLSAPI":
                    _lsapiVersion = Get(p, "LSAPIVersion");
                    break;
                case "ChangeInsertMode":
                    if (s != null) RaiseFor(s, "InsertModeChanged", P("insertMode", Get(p, "insertMode")));
                    break;
                case "AIJouleIntegration":
                    if (s != null) s.Joule = Get(p, "showJouleButton") == "1";
                    break;
                case "KeepAlive":
                    if (s != null) RaiseFor(s, "UserIsActive", P("AutoLogoutTimeRemaining", AutoLogoutTime), P("AutoLogoutTimeServer", AutoLogoutTime), P("AutoLogoutTimeExteded", "1"));
                    break;
                case "GetScriptingObject":
                    answer.Add(P("rotName", "WellavexScripting:" + System.Diagnostics.Process.GetCurrentProcess().Id));
                    answer.Add(P("oneTimeKey", Guid.NewGuid().ToString("N")));
                    break;
                case "Test":
                    answer.AddRange(p);
                    break;
                case "CreateConnectionEntry":
                case "CreateShortcutEntry":
                case "ModifyConnectionEntry":
                case "ModifyShortcutEntry":
                    Entry(name, p);
                    break;
                case "Shutdown":
                    return () =>
                    {
                        lock (Sessions) foreach (var o in Sessions) X11.XDestroyWindow(_display, o.Window);
                        X11.XFlush(_display);
                    };
            }
            return null;
        }

        /// <summary>
        /// "/n" with a transaction starts it, "/h" switches the debugger on for the next request,
        /// "/nex" ends the program; any other code is handled on the current screen.
        /// </summary>
        private static void OkCode(Session s, string okcode)
        {
            string code = (okcode ?? "").Trim();
            if (code.Equals("/nex", StringComparison.OrdinalIgnoreCase))
            {
                Raise("Shutdown", null, P("comment", "Logged off with " + code));
                _ending = true;
                return;
            }
            if (code.Equals("/tabout", StringComparison.OrdinalIgnoreCase))
            {
                RaiseFor(s, "TabOut", P("forward", "1"));
                return;
            }
            if (code.StartsWith("/o", StringComparison.OrdinalIgnoreCase))
            {
                OpenBeside(s, IntPtr.Zero, code.Length > 2 ? code.Substring(2).ToUpperInvariant() : "S000");
                return;
            }
            if (code.StartsWith("/b", StringComparison.OrdinalIgnoreCase))
            {
                var waiting = new Session { SystemId = s.SystemId, Host = s.Host, Client = s.Client, User = s.User, Language = s.Language,
                    Transaction = code.Length > 2 ? code.Substring(2).ToUpperInvariant() : "S000" };
                lock (BackendSessions)
                {
                    BackendSessions.Add(waiting);
                    Raise("NewBackendSessionReceived", null, P("index", BackendSessions.Count - 1));
                }
                return;
            }
            if (code.StartsWith("/lsapi", StringComparison.OrdinalIgnoreCase))
            {
                if (_lsapiVersion != null)
                {
                    Raise("InvokeLSAPI", answer => Console.WriteLine("InvokeLSAPI answered" + string.Concat(answer.Select(x => " " + x.Key + "=" + x.Value))),
                        P("ID", s.Id), P("version", _lsapiVersion), P("function", code.Substring(6).Trim()));
                }
                return;
            }
            if (code.Equals("/joule", StringComparison.OrdinalIgnoreCase))
            {
                if (s.Joule) RaiseFor(s, "AIJouleBtnClick");
                return;
            }
            if (code.Equals("/h", StringComparison.OrdinalIgnoreCase))
            {
                RaiseFor(s, "UpdateSessionMessage", P("id", s.Id), P("Message", "Debugging switched on"), P("MessageType", 5),
                    P("MessageId", "SY"), P("MessageNumber", "001"), P("MessageAsPopup", "0"));
                return;
            }
            RaiseFor(s, "UserIsActive", P("AutoLogoutTimeRemaining", AutoLogoutTime), P("AutoLogoutTimeServer", AutoLogoutTime), P("AutoLogoutTimeExteded", "1"));
            Request(s, code.StartsWith("/n", StringComparison.OrdinalIgnoreCase) && code.Length > 2 ? code.Substring(2).ToUpperInvariant() : s.Transaction);
        }

        /// <summary>
        /// F12 closes a popup; otherwise the back keys (F3, F12, Shift+F3) leave the transaction
        /// for the start screen, and BackKeysEnded follows when they were all that was sent.
        /// </summary>
        private static void Keys(Session s, Dictionary<string, string> p)
        {
            int.TryParse(Get(p, "noOfKeys"), out int count);
            string transaction = s.Transaction;
            bool backKeysOnly = count > 0;
            for (int i = 0; i < count; i++)
            {
                string key = Get(p, "keyCode#" + i);
                bool backKey = key == "3" || key == "12" || key == "15";
                backKeysOnly &= backKey;
                if (s.Hotkeys.TryGetValue(key, out string description))
                {
                    RaiseFor(s, "SubscribedHotkeyPressed", P("keyCode", key), P("description", description));
                    continue;
                }
                RaiseFor(s, "FKeySent", P("keyCode", key));
                if (key == "12" && s.Popup != IntPtr.Zero)
                {
                    X11.XDestroyWindow(_display, s.Popup);
                    X11.XFlush(_display);
                    s.Popup = IntPtr.Zero;
                    RaiseFor(s, "ModalDeActivated", P("hwndModal", 0));
                    RaiseFor(s, "SetForegroundWindow", P("hwnd", s.Window));
                }
                else if (backKey)
                {
                    transaction = "S000";
                }
            }
            Request(s, transaction);
            if (backKeysOnly)
            {
                RaiseFor(s, "BackKeysEnded");
            }
        }

        /// <summary>
        /// The entry dialog: a new entry is saved under a new uuid and named after its system (a
        /// shortcut after its number); a changed one keeps its uuid and gets the name it was sent.
        /// </summary>
        private static void Entry(string command, Dictionary<string, string> p)
        {
            string file = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "entries.txt");
            var entries = File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Split('\t')).ToList() : new List<string[]>();
            string kind = command.Contains("Connection") ? "Connection" : "Shortcut";
            string uuid = Get(p, "uuid"), name = Get(p, "name");
            if (command.StartsWith("Create"))
            {
                uuid = Guid.NewGuid().ToString();
                name = kind == "Connection" ? Get(p, "systemID") : "Shortcut " + (entries.Count(e => e[0] == kind) + 1);
                entries.Add(new[] { kind, uuid, name, Get(p, "workspaceNodeUuid") ?? "" });
            }
            else
            {
                var entry = entries.FirstOrDefault(e => e[0] == kind && e[1] == uuid);
                if (entry == null)
                {
                    return;
                }
                entry[2] = name;
            }
            File.WriteAllLines(file, entries.Select(e => string.Join("\t", e)));
            Raise(kind + "Entry" + (command.StartsWith("Create") ? "Created" : "Modified"), null, P("uuid", uuid), P("name", name),
                P("workspaceNodeUuid", Get(p, "workspaceNodeUuid")));
        }

        /// <summary>
        /// A new session of the connection of <paramref name="s"/>.
        /// </summary>
        private static void OpenBeside(Session s, IntPtr parent, string transaction)
        {
            Open(parent, s.SystemId, s.Host, s.Client, s.User, s.Language, transaction, true);
        }

        // ---- windows

        private static void Show(Session s, bool show)
        {
            if (s != null)
            {
                if (show) X11.XMapWindow(_display, s.Window);
                else X11.XUnmapWindow(_display, s.Window);
                X11.XFlush(_display);
            }
        }

        private static IntPtr CreateWindow(IntPtr parent)
        {
            IntPtr root = X11.XDefaultRootWindow(_display);
            if (parent == IntPtr.Zero || X11.XGetGeometry(_display, parent, out _, out _, out _, out uint width, out uint height, out _, out _) == 0)
            {
                parent = root;
                width = 800;
                height = 600;
            }
            IntPtr window = X11.XCreateSimpleWindow(_display, parent, 0, 0, Math.Max(width, 1), Math.Max(height, 1), 0, UIntPtr.Zero, new UIntPtr(0xf0f0f0));
            X11.XMapWindow(_display, window);
            X11.XSync(_display, false);
            return window;
        }
    }

    internal static class X11
    {
        private const string Lib = "libX11.so.6";

        public delegate int ErrorHandler(IntPtr display, IntPtr error);

        [DllImport(Lib)] public static extern int XInitThreads();
        [DllImport(Lib)] public static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport(Lib)] public static extern IntPtr XSetErrorHandler(ErrorHandler handler);
        [DllImport(Lib)] public static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport(Lib)] public static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height, uint border, UIntPtr borderPixel, UIntPtr background);
        [DllImport(Lib)] public static extern int XMapWindow(IntPtr display, IntPtr window);
        [DllImport(Lib)] public static extern int XUnmapWindow(IntPtr display, IntPtr window);
        [DllImport(Lib)] public static extern int XReparentWindow(IntPtr display, IntPtr window, IntPtr parent, int x, int y);
        [DllImport(Lib)] public static extern int XDestroyWindow(IntPtr display, IntPtr window);
        [DllImport(Lib)] public static extern int XGetGeometry(IntPtr display, IntPtr drawable, out IntPtr root, out int x, out int y, out uint width, out uint height, out uint border, out uint depth);
        [DllImport(Lib)] public static extern int XFlush(IntPtr display);
        [DllImport(Lib)] public static extern int XSync(IntPtr display, bool discard);
    }
}
