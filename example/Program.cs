// The shell's part, in short: a form that embeds one session of the GUI program.
// Arguments: URL [transaction] [OK code]
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.wellavex_com.api;
using com.sap.nw.nwbc.wellavex_com.implementation;

/// <summary>
/// Shell is handed to WellavexEnvironment.Create three times, once for each interface it
/// implements: session service, pipe listener and logon dialog listener.
/// </summary>
internal class Shell : IWellavexSessionService, IPipeListener, IWellaVexLogonDialogListener
{
    /// <summary>
    /// No session is offered for an existing main frame window, while a waiting session is an
    /// ExampleSession with no id and no steps.
    /// </summary>
    public WellavexSession GetNewSession(IntPtr hWndMainFrame) => null;
    public WellavexSession GetNewWaitingSession() => new ExampleSession(null, null);

    public WellavexWrapper CreateWrapper(Control parent)
    {
        // Dock Fill keeps the wrapper the size of the parent's client area when the form is
        // resized, and the initial size is taken from that area.
        var wrapper = new WellavexWrapper(parent.ClientSize) { Dock = DockStyle.Fill };
        parent.Controls.Add(wrapper);
        return wrapper;
    }

    public void DisposeWrapper(WellavexWrapper wrapper) => wrapper.Dispose();
    public void HideWrapper(WellavexWrapper wrapper, IntPtr wrapperHandle) => wrapper.Hide();

    public void OnPipesShutdown(string comment) => Console.WriteLine("OnPipesShutdown: " + comment);
    public void OnPipeUpAndRunning(int protocolVersion, int productVersion) =>
        Console.WriteLine("OnPipeUpAndRunning: protocol " + protocolVersion + ", product " + productVersion);

    /// <summary>
    /// Each entry event only prints its event name and returns an already completed task, so the
    /// caller never waits here.
    /// </summary>
    public Task OnConnectionEntryCreated(IWellavexEvent msg) => Print(msg);
    public Task OnConnectionEntryModified(IWellavexEvent msg) => Print(msg);
    public Task OnShortcutEntryCreated(IWellavexEvent msg) => Print(msg);
    public Task OnShortcutEntryModified(IWellavexEvent msg) => Print(msg);

    private static Task Print(IWellavexEvent msg)
    {
        Console.WriteLine(msg.GetEventName());
        return Task.CompletedTask;
    }
}

/// <summary>
/// The session: after its start it goes to the transaction, then enters the OK code.
/// </summary>
internal class ExampleSession : WellavexSession
{
    /// <summary>
    /// The steps are the program arguments as given: URL, then optional transaction, then optional
    /// OK code. _step counts the RequestEnded callbacks handled so far.
    /// </summary>
    private readonly string[] _steps;
    private int _step;

    public ExampleSession(string id, string[] steps) : base(id, WellavexEnvironment.CurrentAccSettings()) => _steps = steps;

    public Form Form;

    public override void OnEventSessionCreated(string sessionId, IWellavexEvent msg, IntPtr hWndMainFrame)
    {
        base.OnEventSessionCreated(sessionId, msg, hWndMainFrame);
        Console.WriteLine("SessionCreated: " + sessionId + ", window " + hWndMainFrame + " in wrapper " + Wrapper?.Handle);
    }

    public override void OnEventRequestEnded(string sessionId, IWellavexEvent msg)
    {
        base.OnEventRequestEnded(sessionId, msg);
        Console.WriteLine("RequestEnded: " + CurrentTransaction + " \"" + CurrentTitle + "\" " + CurrentProgram + "/" + CurrentScreenNo
            + ", " + CurrentSystemID + "/" + CurrentClient + " " + CurrentUser + " " + CurrentLanguage + ", debugger " + DebuggerState);
        // Form must be set before the first request ends; BeginInvoke queues Next on the form's
        // thread and returns without waiting for it.
        Form.BeginInvoke((Action)Next);
    }

    private void Next()
    {
        // First RequestEnded runs step 0, the second step 1, the third step 2, and later ones
        // match no case. With arguments "URL TX OK" the session navigates, then sends OK, then
        // closes; with only "URL" the guards skip steps 0 and 1.
        switch (_step++)
        {
            case 0 when _steps.Length > 1:
                // The target is a copy of the start URL made by Clone with the transaction
                // argument, opened in this same session.
                WellavexEnvironment.NavigateTo(SessionId, new WellavexUrl(_steps[0]).Clone(_steps[1]));
                break;
            case 1 when _steps.Length > 2:
                WellavexEnvironment.SendOkCode(SessionId, _steps[2]);
                break;
            case 2:
                Console.WriteLine("Session infos: busy " + GetSessionInfos().IsBusy);
                // Closing the form fires FormClosed, which shuts the environment down and ends
                // Application.Run.
                Form.Close();
                break;
        }
    }
}

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Both delegates are set before anything calls them: Create, the ExampleSession base
        // constructor and the session parameters all read them.
        WellavexEnvironment.CurrentAccSettings = () => new AccSettings { Theme = "corbu", FontSize = 100 };
        WellavexEnvironment.CurrentWellavexAppearance = () => new WellavexEnvironment.WellavexAppearance();
        var shell = new Shell();
        WellavexEnvironment.Create(Path.Combine(WellaVexUtil.WellaVexDir, "WellavexGui.exe"), WellavexUrl.Theme.Corbu, 100, shell, shell, shell, true);
        Console.WriteLine("GUI program: " + WellavexEnvironment.INSTANCE.WinguiUsage + ", version " + WellavexEnvironment.WellaVexVersion);

        var form = new Form { Text = "Shell", Width = 800, Height = 600 };
        var session = new ExampleSession("EXAMPLE:1", args) { Form = form };
        // The session is started only once the form is shown, so the form exists as parent window;
        // args[0] must be present or this handler throws.
        form.Shown += async (s, e) =>
        {
            var parameters = new WellaVexSessionParameters
            {
                Url = new WellavexUrl(args[0]),
                User = Environment.UserName,
                ParentWindow = form,
                AccSettings = WellavexEnvironment.CurrentAccSettings(),
                WellavexAppearance = WellavexEnvironment.CurrentWellavexAppearance()
            };
            await WellavexEnvironment.CreateSession(parameters, session, null);
        };
        form.FormClosed += (s, e) => WellavexEnvironment.INSTANCE.DoShutdown("form closed");
        // Blocks on the message loop until the form closes.
        Application.Run(form);
    }
}
