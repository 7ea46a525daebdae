using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace NetDisTray;

/// <summary>
/// The tray icon and its menu: opens the web app's pages, sends it commands and polls its status,
/// whose availability feeds the gauge and whose theme recolours the menu.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    private static readonly JsonSerializerOptions ThemeOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly string root;
    private readonly string serverUrl;
    private readonly HttpClient http = new();
    private readonly ContextMenuStrip menu = new();
    private readonly AvailabilityControl availability;
    private readonly System.Windows.Forms.Timer pollTimer = new() { Interval = 5000 };
    private ThemePalette palette;

    public TrayApp(string root, string serverUrl)
    {
        this.root = root;
        this.serverUrl = serverUrl;
        palette = ThemePalette.Load(root);
        availability = new AvailabilityControl(palette);
        TrayIcon = new NotifyIcon { Text = "NetDisTray", ContextMenuStrip = menu };
        BuildMenu();
        TrayIcon.Visible = true;

        pollTimer.Tick += (_, _) => _ = PollStatusAsync();
        pollTimer.Start();
        _ = PollStatusAsync();
    }

    internal NotifyIcon TrayIcon { get; }

    /// <summary>
    /// Builds the menu and the tray icon from the current palette, at start and at each theme
    /// change; the gauge is kept and only re-hosted.
    /// </summary>
    private void BuildMenu()
    {
        // TrayIcons hands over new bitmaps, so the previous ones are ours to free.
        foreach (ToolStripItem old in menu.Items) old.Image?.Dispose();
        menu.Items.Clear();
        menu.Renderer = new ThemeRenderer(palette);

        var icons = new TrayIcons(palette, root);
        menu.Items.Add(new ToolStripControlHost(availability));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Page(icons.Dashboard, "Tableau de bord", serverUrl));
        menu.Items.Add(Page(icons.Admin, "Administration", serverUrl + "admin"));
        menu.Items.Add(Page(icons.TelemetryPage, "Télémétrie", serverUrl + "telemetry"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Command(icons.Ping, "Ping", "ping"));
        menu.Items.Add(Command(icons.Dns, "DNS", "dns"));
        menu.Items.Add(Command(icons.Speed, "Test de débit", "speed"));
        menu.Items.Add(Command(icons.TelemetryToggle, "Activer/désactiver la télémétrie", "telemetry"));
        menu.Items.Add(Command(icons.RefreshNetinfo, "Actualiser les infos réseau", "netinfo"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Page(icons.BackupFolder, "Dossier des sauvegardes", Path.Combine(root, "backup")));
        menu.Items.Add(Command(icons.ReloadViews, "Recharger les vues", "views"));
        menu.Items.Add(Command(icons.ReloadApp, "Redémarrer l'application", "restart"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Item(icons.Quit, "Quitter", Quit));

        // The badge takes the theme's colours, so the tray icon is redrawn with the menu.
        using var image = IconFactory.LoadLogo(root, 16) ?? IconFactory.Badge("N", palette.SecondaryUno, palette.MainLight);
        TrayIcon.Icon = Icon.FromHandle(image.GetHicon());
    }

    private static ToolStripMenuItem Item(Image image, string text, Action click) =>
        new(text, image, (_, _) => click());

    private ToolStripMenuItem Page(Image image, string text, string target) =>
        Item(image, text, () => Open(text, target));

    private ToolStripMenuItem Command(Image image, string text, string command) =>
        Item(image, text, () => _ = PostAsync(text, command));

    /// <summary>
    /// Shell execute hands a URL to the browser and a folder to the file manager.
    /// </summary>
    private void Open(string title, string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowBalloon(title, ex.Message, ToolTipIcon.Error);
        }
    }

    private async Task PostAsync(string title, string command)
    {
        try
        {
            using var response = await http.PostAsync(serverUrl + "api/" + command, null);
            response.EnsureSuccessStatusCode();
            ShowBalloon(title, await response.Content.ReadAsStringAsync(), ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            ShowBalloon(title, ex.Message, ToolTipIcon.Error);
        }
    }

    /// <summary>
    /// The properties are set rather than passed, so the last message stays readable on the icon.
    /// </summary>
    private void ShowBalloon(string title, string text, ToolTipIcon icon)
    {
        TrayIcon.BalloonTipTitle = title;
        TrayIcon.BalloonTipText = text;
        TrayIcon.BalloonTipIcon = icon;
        TrayIcon.ShowBalloonTip(5000);
    }

    private async Task PollStatusAsync()
    {
        try
        {
            using var status = JsonDocument.Parse(await http.GetStringAsync(serverUrl + "api/status"));
            availability.SetValue(status.RootElement.GetProperty("availability").GetDouble(), true);
            if (status.RootElement.TryGetProperty("theme", out var theme) && theme.ValueKind == JsonValueKind.Object)
            {
                var next = ThemePalette.FromTheme(theme.Deserialize<ThemeColors>(ThemeOptions)!);
                // The same theme comes back on every poll; rebuilding only on a change keeps the
                // open menu from flickering.
                if (next.Signature != palette.Signature)
                {
                    palette = next;
                    availability.ApplyTheme(palette);
                    BuildMenu();
                }
            }
        }
        catch
        {
            // No server, an error status or an unreadable reply all mean the app is not reachable.
            availability.SetValue(0, false);
        }
    }

    private void Quit()
    {
        TrayIcon.Visible = false;
        ExitThread();
    }
}
