/*
 * Drives a PlayerForm against a local HTTP listener and checks it through the lines it writes to
 * SignagePlayerV2.log.txt. The constructor clears the log and terminal-url.txt, then serves every
 * request with one small page, so each navigation ends with status 200. Show opens a form and
 * waits for its first NAV END. Press calls the protected OnKeyDown by reflection, so the key
 * handler runs before Press returns. WaitFor pumps the message loop, so lines logged from
 * UI-thread callbacks can arrive.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace SignagePlayerV2.Tests;

// One class, so the tests run one at a time: they share the log and terminal-url.txt.
public sealed class PlayerFormTests : IDisposable
{
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "SignagePlayerV2.log.txt");
    private static readonly string UrlFile = Path.Combine(AppContext.BaseDirectory, "terminal-url.txt");
    private readonly HttpListener listener = new();
    /// <summary>
    /// Port 0 lets the system choose a free port. HttpListener prefixes must end in a slash, and
    /// the tests compare the logged URL with this exact string.
    /// </summary>
    private readonly string url = $"http://127.0.0.1:{FreePort()}/";

    public PlayerFormTests()
    {
        // Counts in WaitFor start from an empty log in every test.
        File.Delete(LogPath);
        File.Delete(UrlFile);
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                var page = System.Text.Encoding.UTF8.GetBytes("<p>sala</p>");
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        listener.Close();
        File.Delete(UrlFile);
    }

    [Fact]
    public void StartsAndLoadsThePage()
    {
        using var form = Show();
        var log = File.ReadAllText(LogPath);
        Assert.Contains("START url=" + url + " runtime=", log);
        Assert.Contains("NAV START " + url, log);
        Assert.Contains("NAV END success=True status=200", log);
    }

    [Fact]
    public void ArgumentWinsOverUrlFileWhichWinsOverDefaultUrl()
    {
        // The padding checks that the file's value is trimmed. The next line checks that a URL
        // argument beats the file and the --kiosk flag does not.
        File.WriteAllText(UrlFile, " https://file.example/sala \n");
        Assert.Equal("https://arg.example/", UrlOf(new PlayerForm(new[] { "--kiosk", "https://arg.example/" })));
        Assert.Equal("https://file.example/sala", UrlOf(new PlayerForm(new[] { "--kiosk" })));
        // A value that is not a URL is expected to become the screen parameter of the default
        // address.
        File.WriteAllText(UrlFile, "sala");
        Assert.Equal("http://203.0.113.10:3000/?screen=sala", UrlOf(new PlayerForm(new string[0])));
    }

    [Fact]
    public void EscapePausesAndEnterResumesWithAReload()
    {
        using var form = Show();
        var pauseScreen = form.Controls.OfType<Panel>().Single();
        Press(form, Keys.Escape);
        Assert.True(pauseScreen.Visible);
        Assert.Equal(1, WaitFor("PAUSE", 1));
        Press(form, Keys.Enter);
        Assert.False(pauseScreen.Visible);
        Assert.Equal(1, WaitFor("RESUME/RELOAD", 1));
        // The second NAV START comes from the reload on resume.
        Assert.Equal(2, WaitFor("NAV START", 2));
        // While paused, a second Escape resumes, which counts as a third navigation.
        Press(form, Keys.Escape);
        Press(form, Keys.Escape);
        Assert.False(pauseScreen.Visible);
        Assert.Equal(2, WaitFor("RESUME/RELOAD", 2));
        // Enter while running must add neither a navigation nor a resume. Waiting for a fourth NAV
        // START that never comes uses up the full five seconds.
        Press(form, Keys.Enter);
        Assert.Equal(3, WaitFor("NAV START", 4));
        Assert.Equal(2, WaitFor("RESUME/RELOAD", 2));
    }

    [Fact]
    public void F5ReloadsThePage()
    {
        using var form = Show();
        Press(form, Keys.F5);
        Assert.Equal(2, WaitFor("NAV START " + url, 2));
    }

    [Fact]
    public void CtrlShiftQClosesTheWindow()
    {
        using var form = Show();
        Press(form, Keys.Control | Keys.Shift | Keys.Q);
        Assert.True(form.IsDisposed);
    }

    private PlayerForm Show()
    {
        var form = new PlayerForm(new[] { url });
        form.Show();
        // The first NAV END means the page load finished and the START and NAV START lines are
        // already in the log.
        Assert.Equal(1, WaitFor("NAV END", 1));
        return form;
    }

    // Pumps the form's messages until the log holds text count times, or five seconds pass.
    private static int WaitFor(string text, int count)
    {
        var deadline = DateTime.Now.AddSeconds(5);
        int found;
        while ((found = Count(text)) < count && DateTime.Now < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return found;
    }

    private static int Count(string text) =>
        File.Exists(LogPath) ? File.ReadAllLines(LogPath).Count(line => line.Contains(" | " + text)) : 0;

    private static void Press(Form form, Keys keys) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { new KeyEventArgs(keys) });

    private static string? UrlOf(PlayerForm form) =>
        (string?)typeof(PlayerForm).GetField("url", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
