// Stand-in for WebView2 (Microsoft.Web.WebView2.WinForms and .Core), a browser control that does
// not run under Mono. It runs no page: it prints each navigation, HTML string and script on a line
// prefixed with the text of the form it sits in ("task pane" where it sits in no form), records
// the scripts, shows the last of them as text, and delivers a message "from the page" when handed
// one through CoreWebView2.PostMessageFromPage.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        public CoreWebView2WebMessageReceivedEventArgs(string message) { _message = message; }
        public string TryGetWebMessageAsString() => _message;
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 _view;
        private readonly List<string> _scripts = new List<string>();

        internal CoreWebView2(WinForms.WebView2 view) { _view = view; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>Every script run so far, oldest first.</summary>
        public string[] Scripts { get { lock (_scripts) return _scripts.ToArray(); } }

        /// <summary>The last HTML string navigated to.</summary>
        public string Html { get; private set; }

        public void Navigate(string uri)
        {
            _view.Show("navigate", uri);
            _view.Source = new Uri(uri);
            _view.RaiseNavigationCompleted();
        }

        public void NavigateToString(string htmlContent)
        {
            Html = htmlContent;
            _view.Show("html", htmlContent);
            _view.Source = new Uri("about:blank");
            _view.RaiseNavigationCompleted();
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            lock (_scripts) _scripts.Add(javaScript);
            _view.Show("script", javaScript);
            return Task.FromResult("null");
        }

        /// <summary>Hands the control a message as the page would post it.</summary>
        public void PostMessageFromPage(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private string _shown = "";

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get; set; }
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void RaiseNavigationCompleted()
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        internal void Show(string kind, string text)
        {
            string where = (Parent as Form)?.Text ?? "task pane";
            Console.WriteLine("[" + where + "] " + kind + ": " + text);
            _shown = kind + ": " + text;
            if (IsHandleCreated) BeginInvoke((Action)Invalidate);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(_shown, Font, Brushes.Black, ClientRectangle);
        }
    }
}
