// Stand-in for the Microsoft Edge WebView2 control, compiled off Windows in place of the
// Microsoft.Web.WebView2 package, which has no runtime there. It is no browser: it renders
// nothing and runs no script. A navigation raises NavigationStarting, makes a real HTTP GET of
// the URL and raises NavigationCompleted on the UI thread with the answer's status. There is no
// browser process and no page script, so ProcessFailed and WebMessageReceived are never raised.
#nullable disable
using System.Net.Http;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri source;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get => source;
            set { source = value; CoreWebView2?.Navigate(value.AbsoluteUri); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this, environment);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private static readonly HttpClient Client = new();
        private readonly Control owner;
        private string page;

        internal CoreWebView2(Control owner, CoreWebView2Environment environment)
        {
            this.owner = owner;
            Environment = environment;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed { add { } remove { } }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived { add { } remove { } }

        public void Reload() => Navigate(page);

        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult<string>(null);

        internal async void Navigate(string uri)
        {
            page = uri;
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs { Uri = uri });
            var completed = new CoreWebView2NavigationCompletedEventArgs();
            try
            {
                using var response = await Client.GetAsync(uri).ConfigureAwait(false);
                completed.HttpStatusCode = (int)response.StatusCode;
                completed.IsSuccess = response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                // No answer came: nothing listens there, or the URL can't be fetched.
                completed.WebErrorStatus = CoreWebView2WebErrorStatus.CannotConnect;
            }
            // A window closed meanwhile has no one left to tell.
            try { owner.BeginInvoke(new Action(() => NavigationCompleted?.Invoke(this, completed))); }
            catch (InvalidOperationException) { }
        }
    }

    public class CoreWebView2Environment
    {
        public string BrowserVersionString => "WebView2 stand-in (stubs/WebView2.cs, no browser engine)";

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect }

    public class CoreWebView2NavigationStartingEventArgs
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs
    {
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2ProcessFailedEventArgs
    {
        public int ProcessFailedKind { get; }
        public int Reason { get; }
        public int ExitCode { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs
    {
        public string TryGetWebMessageAsString() => null;
    }

    public class WebView2RuntimeNotFoundException : Exception { }
}
