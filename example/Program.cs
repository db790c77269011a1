// The start: does the host's part and no more. It creates the SolidWorks stand-in, has it load the
// add-in (ISwAddin.ConnectToSW), shows the main window, and carries out typed commands, one
// a line, on the UI thread (see the README for the list).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Stubs;

static class Program
{
    static SolidWorksApp app;
    static readonly string[] Commands = { "open", "new", "switch", "close", "cmd", "modify", "sketch", "saveas", "input", "button", "page", "window" };

    [STAThread]
    static void Main()
    {
        // The stand-in explorer.exe beside this program is the one found.
        Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        app = new SolidWorksApp();
        app.LoadAddin(new AlnoNorAddin(), 1);
        app.MainWindow.Shown += (s, e) => new Thread(ReadCommands) { IsBackground = true }.Start();
        Application.Run(app.MainWindow);
        // The host's process ends here, as SolidWorks's does, without waiting for the add-in's
        // server calls still in flight: Mono's own shutdown (Environment.Exit too) can wait on them forever.
        _exit(0);
    }

    [DllImport("libc")]
    static extern void _exit(int status);

    static void ReadCommands()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] parts = line.Split(new[] { ' ' }, 2);
            string cmd = parts[0], arg = parts.Length > 1 ? parts[1].Trim() : "";
            if (cmd == "quit") break;
            try
            {
                double seconds = cmd == "wait" || cmd == "input" ? double.Parse(arg, CultureInfo.InvariantCulture) : 0;
                if (cmd != "wait") app.MainWindow.Invoke((Action)(() => Run(cmd, arg)));
                Thread.Sleep((int)(seconds * 1000));
            }
            catch (Exception ex)
            {
                Console.WriteLine("cannot do '" + line + "': " + (ex.InnerException ?? ex).Message);
            }
        }
        app.MainWindow.Invoke((Action)(() => { app.UnloadAddin(); Application.Exit(); }));
    }

    static void Run(string cmd, string arg)
    {
        if (Array.IndexOf(Commands, cmd) < 0) throw new ArgumentException("unknown command");
        if (cmd != "close" && cmd != "modify" && arg == "") throw new ArgumentException("missing argument");
        switch (cmd)
        {
            case "open": app.Open(arg); break;
            case "new": app.New(arg); break;
            case "switch": app.Switch(arg); break;
            case "close": app.Close(); break;
            case "cmd": app.Command(int.Parse(arg)); break;
            case "modify": app.Modify(); break;
            case "sketch": app.Sketch(arg == "on" ? true : arg == "off" ? false : throw new ArgumentException("sketch on|off")); break;
            case "saveas": app.SaveAs(arg); break;
            case "input": app.Input(double.Parse(arg, CultureInfo.InvariantCulture)); break;
            case "button": app.Callback(arg); break;
            case "page": WebViewIn(app.TaskPaneHost).CoreWebView2.PostMessageFromPage(arg); break;
            case "window":
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != app.MainWindow)
                    ?? throw new InvalidOperationException("no report window open");
                WebViewIn(form).CoreWebView2.PostMessageFromPage(arg);
                break;
        }
    }

    static WebView2 WebViewIn(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            var found = c as WebView2 ?? WebViewIn(c);
            if (found != null) return found;
        }
        throw new InvalidOperationException("no web view open");
    }
}
