/*
 * Drives a real TrayApp against FakeWebApp on a loopback port, pumping the WinForms message loop
 * with PumpUntil until a status poll, a menu command or Quit has taken effect. Start installs a
 * WindowsFormsSynchronizationContext, so awaited HTTP replies resume on the test thread, where the
 * menu and gauge are touched.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static NetDisTray.Tests.TestSupport;

namespace NetDisTray.Tests;

public class TrayAppTests
{
    /// <summary>
    /// Only cmaindark is given, so the other colours fall back; the drop-down background asserted
    /// below is this colour.
    /// </summary>
    private const string Status = """{ "availability": 50, "theme": { "cmaindark": "#0b3d2e" } }""";

    private static TrayApp Start(FakeWebApp web, string? root = null)
    {
        // As under Application.Run, the replies come back on the thread that pumps the messages.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        return new TrayApp(root ?? NewRoot(), web.Url);
    }

    /// <summary>
    /// Item 0 is the ToolStripControlHost that BuildMenu adds first, and its control is the gauge.
    /// </summary>
    private static Control Gauge(TrayApp app) => ((ToolStripControlHost)app.TrayIcon.ContextMenuStrip.Items[0]).Control;

    private static ToolStripItem Item(TrayApp app, string text) =>
        app.TrayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text);

    [Fact]
    public void StatusSetsTheGaugeAndAppliesANewThemeOnce()
    {
        using var web = new FakeWebApp { Answer = _ => (200, Status) };
        var app = Start(web);
        var menu = app.TrayIcon.ContextMenuStrip;
        var startRenderer = menu.Renderer;

        // The starting palette comes from the empty root's defaults, so the first poll's theme
        // differs and BuildMenu installs a new renderer.
        PumpUntil(() => menu.Renderer != startRenderer);
        Assert.Equal(Argb("#0b3d2e"), ((ToolStripProfessionalRenderer)menu.Renderer).ColorTable.ToolStripDropDownBackground.ToArgb());
        Assert.True(ArcAt(Gauge(app), 90));
        Assert.False(ArcAt(Gauge(app), 270));
        // Only items with an image are kept, which leaves out the gauge host and the separators;
        // the order must match BuildMenu.
        Assert.Equal(
            new[] { "Tableau de bord", "Administration", "Télémétrie", "Ping", "DNS", "Test de débit",
                    "Activer/désactiver la télémétrie", "Actualiser les infos réseau", "Dossier des sauvegardes",
                    "Recharger les vues", "Redémarrer l'application", "Quitter" },
            menu.Items.OfType<ToolStripMenuItem>().Where(item => item.Image is not null).Select(item => item.Text));
        Assert.Equal(4, menu.Items.OfType<ToolStripSeparator>().Count());

        // The timer's next poll brings the same theme back, which is not applied again.
        var themedRenderer = menu.Renderer;
        // The timer polls every 5000 ms, so a second status request takes about five seconds,
        // within PumpUntil's ten-second limit.
        PumpUntil(() => web.Requests.Count(request => request == "GET /api/status") >= 2);
        // The extra half second lets the second reply be handled before the renderer is compared.
        var settled = System.DateTime.UtcNow.AddSeconds(0.5);
        PumpUntil(() => System.DateTime.UtcNow > settled);
        Assert.Same(themedRenderer, menu.Renderer);
    }

    [Fact]
    public void GaugeGoesOfflineWhenTheServerStopsAnswering()
    {
        var web = new FakeWebApp { Answer = _ => (200, """{ "availability": 50 }""") };
        var app = Start(web);
        PumpUntil(() => ArcAt(Gauge(app), 90));

        // Closing the listener makes the next poll fail, and the catch in PollStatusAsync puts the
        // gauge offline.
        web.Dispose();
        PumpUntil(() => !ArcAt(Gauge(app), 90));
    }

    [Fact]
    public void ItemsShowTheReplyOrTheError()
    {
        // Every other request gets a 500, status polls included, so here the gauge stays offline.
        using var web = new FakeWebApp { Answer = request => request == "POST /api/ping" ? (200, "pong") : (500, "") };
        var app = Start(web);

        // The click starts PostAsync without waiting for it, so the test pumps until the reply's
        // balloon appears.
        Item(app, "Ping").PerformClick();
        PumpUntil(() => app.TrayIcon.BalloonTipText == "pong");
        Assert.Equal("Ping", app.TrayIcon.BalloonTipTitle);
        Assert.Equal(ToolTipIcon.Info, app.TrayIcon.BalloonTipIcon);

        Item(app, "DNS").PerformClick();
        PumpUntil(() => app.TrayIcon.BalloonTipIcon == ToolTipIcon.Error);
        Assert.Equal("DNS", app.TrayIcon.BalloonTipTitle);
        // FakeWebApp records the request before answering it, so the DNS post is already queued
        // once its error balloon shows.
        Assert.Contains("POST /api/dns", web.Requests);

        // The root has no backup folder, so opening it fails.
        Item(app, "Dossier des sauvegardes").PerformClick();
        // Open runs synchronously, so the error balloon is already set without pumping.
        Assert.Equal("Dossier des sauvegardes", app.TrayIcon.BalloonTipTitle);
        Assert.Equal(ToolTipIcon.Error, app.TrayIcon.BalloonTipIcon);
    }

    [Fact]
    public void QuitHidesTheIconAndEndsTheLoop()
    {
        // The default answer is 404, so every poll fails; Quit does not depend on the server.
        using var web = new FakeWebApp();
        var app = Start(web);
        var ended = false;
        app.ThreadExit += (_, _) => ended = true;

        Item(app, "Quitter").PerformClick();

        // ExitThread raises ThreadExit during the click itself, so the flag can be checked at
        // once.
        Assert.True(ended);
        Assert.False(app.TrayIcon.Visible);
    }
}
