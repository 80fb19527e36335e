/*
 * Runs a full-screen, borderless, always-on-top kiosk window that shows one web page in a WebView2
 * control. The constructor picks the address, then once the window is shown a WebView2 environment
 * is created and navigation starts. After each successful navigation a script is injected that
 * reports video events back as web messages, which are appended to a local log. A black overlay
 * panel toggled by Escape hides the page, and Enter reloads it, with the shared paused flag
 * deciding what each key does.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SignagePlayerV2;
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new PlayerForm(args));
    }
}

public sealed class PlayerForm : Form
{
    private const string DefaultUrl = "http://203.0.113.10:3000/?screen=sala";
    /// <summary>
    /// The page and the overlay both fill the form, so whichever is in front covers the other
    /// completely.
    /// </summary>
    private readonly WebView2 web = new() { Dock = DockStyle.Fill, BackColor = Color.Black };
    private readonly Panel pausePanel = new() { Dock = DockStyle.Fill, BackColor = Color.Black, Visible = false };
    private readonly string url;
    private readonly string logPath;
    private bool paused;

    public PlayerForm(string[] args)
    {
        // The address is resolved first because every later step, including the first navigation,
        // reads it.
        url = ResolveUrl(args);
        logPath = Path.Combine(AppContext.BaseDirectory, "SignagePlayerV2.log.txt");
        Text = "Pantallas Digitales By QX";
        // The executable's own icon is reused; any failure leaves the default form icon.
        try { Icon = (Icon)Icon.ExtractAssociatedIcon(Application.ExecutablePath)!.Clone(); } catch { }
        BackColor = Color.Black;
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        TopMost = true;
        KeyPreview = true;
        Cursor.Hide();

        Controls.Add(web);
        BuildPausePanel();
        Controls.Add(pausePanel);
        // The overlay starts hidden but sits above the page, so making it visible is enough to
        // cover the page.
        pausePanel.BringToFront();

        KeyDown += OnKeyDown;
        // Setup waits until the window is shown, and InitWebViewAsync catches its own exceptions.
        Shown += async (_, _) => await InitWebViewAsync();
        FormClosing += (_, _) => Cursor.Show();
    }

    private void BuildPausePanel()
    {
        // The label sits in the auto-sized middle row between a 45% row and a 55% row, so it
        // appears just above the vertical centre.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.Black };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        var label = new Label
        {
            Text = "Terminal en pausa\nENTER para reconectar",
            AutoSize = true,
            ForeColor = Color.DimGray,
            BackColor = Color.Black,
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Anchor = AnchorStyles.None
        };
        // An empty panel fills the first row so the label lands in row 1.
        layout.Controls.Add(new Panel(), 0, 0);
        layout.Controls.Add(label, 0, 1);
        pausePanel.Controls.Add(layout);
    }

    private async Task InitWebViewAsync()
    {
        try
        {
            var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavaVia", "SignagePlayerV2", "WebView2");
            Directory.CreateDirectory(userDataFolder);
            // These Chromium switches allow media to autoplay without a user gesture and keep
            // timers and rendering running when the window is in the background or covered.
            var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required --disable-background-timer-throttling --disable-backgrounding-occluded-windows --disable-renderer-backgrounding");
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
            await web.EnsureCoreWebView2Async(environment);
            var core = web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.NavigationStarting += (_, e) => Log("NAV START " + e.Uri);
            // This also fires after reloads from F5 or Enter, so the script is injected into each
            // newly loaded document.
            core.NavigationCompleted += async (_, e) =>
            {
                Log($"NAV END success={e.IsSuccess} status={e.HttpStatusCode} error={e.WebErrorStatus}");
                if (e.IsSuccess) await InjectPlayerDiagnosticsAsync();
            };
            core.ProcessFailed += (_, e) => Log($"PROCESS FAILED kind={e.ProcessFailedKind} reason={e.Reason} exit={e.ExitCode}");
            core.WebMessageReceived += (_, e) => Log("WEB " + e.TryGetWebMessageAsString());
            // An address from the command line is not validated, so a malformed one throws here
            // and ends up in the general catch below, which leaves the window open.
            web.Source = new Uri(url);
            Log("START url=" + url + " runtime=" + core.Environment.BrowserVersionString);
        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            Log("WEBVIEW2 RUNTIME NOT FOUND: " + ex.Message);
            MessageBox.Show("Falta Microsoft Edge WebView2 Runtime. Instalalo y volvé a abrir SignagePlayerV2.", "SignagePlayer V2", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Without the runtime nothing can be shown, so the window closes; other errors only
            // log and show a message.
            Close();
        }
        catch (Exception ex)
        {
            Log("INIT ERROR " + ex);
            MessageBox.Show(ex.Message, "Error iniciando SignagePlayer V2", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task InjectPlayerDiagnosticsAsync()
    {
        if (web.CoreWebView2 is null) return;
        const string script = @"
(() => {
  if (window.__signageV2Installed) return;
  window.__signageV2Installed = true;
  window.exitTvPlayerToAdmin = () => false;
  const send = m => { try { chrome.webview.postMessage(String(m)); } catch (_) {} };
  document.addEventListener('keydown', e => {
    if (e.key === 'Escape') { e.preventDefault(); e.stopImmediatePropagation(); }
  }, true);
  const hook = v => {
    if (!v || v.__signageV2Hooked) return;
    v.__signageV2Hooked = true;
    v.setAttribute('playsinline','');
    v.setAttribute('webkit-playsinline','');
    ['error','stalled','abort','emptied','waiting','playing','ended'].forEach(ev => v.addEventListener(ev, () => {
      const er=v.error; send(`VIDEO ${ev} src=${v.currentSrc||v.src||''} ready=${v.readyState} net=${v.networkState} code=${er?er.code:0} msg=${er?er.message:''}`);
    }));
  };
  document.querySelectorAll('video').forEach(hook);
  new MutationObserver(ms => ms.forEach(m => m.addedNodes.forEach(n => {
    if (n.nodeType!==1) return; if (n.tagName==='VIDEO') hook(n); n.querySelectorAll?.('video').forEach(hook);
  }))).observe(document.documentElement,{childList:true,subtree:true});
  send('DIAGNOSTICS READY');
})();";
        try { await web.CoreWebView2.ExecuteScriptAsync(script); }
        catch (Exception ex) { Log("JS INJECT ERROR " + ex.Message); }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; TogglePause(); return; }
        // Enter does nothing unless the overlay is showing.
        if (e.KeyCode == Keys.Enter && paused) { Resume(); return; }
        if (e.KeyCode == Keys.F5) { e.SuppressKeyPress = true; web.CoreWebView2?.Reload(); return; }
        // The cursor is shown again before closing because the constructor hid it.
        if (e.Control && e.Shift && e.KeyCode == Keys.Q) { Cursor.Show(); Close(); }
    }

    private void TogglePause()
    {
        if (paused) Resume(); else Pause();
    }

    /// <summary>
    /// Only the overlay changes here; the page keeps running behind it.
    /// </summary>
    private void Pause()
    {
        paused = true;
        pausePanel.Visible = true;
        pausePanel.BringToFront();
        Cursor.Show();
        Log("PAUSE");
    }

    private void Resume()
    {
        paused = false;
        pausePanel.Visible = false;
        web.BringToFront();
        Cursor.Hide();
        // Resuming always reloads the page, which in turn injects the diagnostics again.
        web.CoreWebView2?.Reload();
        Log("RESUME/RELOAD");
    }

    private string ResolveUrl(string[] args)
    {
        // Orden de resolución de la URL de la sala:
        // Prioridad URL por argumento CLI → archivo terminal-url.txt → URL hardcodeada del Hub en DefaultUrl.
        var fromArgs = args.FirstOrDefault(a => a.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || a.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(fromArgs)) return fromArgs;
        string file = Path.Combine(AppContext.BaseDirectory, "terminal-url.txt");
        if (File.Exists(file))
        {
            string value = File.ReadAllText(file, System.Text.Encoding.UTF8).Trim();
            // The file's contents must form an absolute URI, otherwise the default is used.
            if (Uri.TryCreate(value, UriKind.Absolute, out _)) return value;
        }
        return DefaultUrl;
    }

    private void Log(string message)
    {
        // Lines carry a local timestamp with milliseconds, and write failures are ignored so
        // logging can never stop the player.
        try { File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {message}{Environment.NewLine}", System.Text.Encoding.UTF8); } catch { }
    }
}
