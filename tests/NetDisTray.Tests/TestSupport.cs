using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// One WinForms message loop at a time: the tests pump it on their own thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetDisTray.Tests;

internal static class TestSupport
{
    public static string NewRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "NetDisTray.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }

    public static int Argb(string html) => ColorTranslator.FromHtml(html).ToArgb();

    public static Bitmap Draw(Control control)
    {
        var bitmap = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.Size));
        return bitmap;
    }

    /// <summary>
    /// Whether the gauge's coloured arc covers the ring at this angle, clockwise from the top; the
    /// ring's centre (33, 31) and mid-stroke radius 17.9 are those of the default 260x62 size.
    /// </summary>
    public static bool ArcAt(Control gauge, double degrees)
    {
        using var bitmap = Draw(gauge);
        var radians = (degrees - 90) * Math.PI / 180;
        var pixel = bitmap.GetPixel((int)Math.Round(33 + 17.9 * Math.Cos(radians)), (int)Math.Round(31 + 17.9 * Math.Sin(radians)));
        // The arc is drawn in the palette's bright pinks and reds, the empty ring in a faded grey.
        return pixel.R > 150;
    }

    public static void PumpUntil(Func<bool> done, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done(), "timed out");
    }
}

/// <summary>
/// The web app's HTTP surface as the tests need it: each request is recorded as "METHOD /path" and
/// answered by <see cref="Answer"/>.
/// </summary>
internal sealed class FakeWebApp : IDisposable
{
    private readonly HttpListener listener = new();

    public FakeWebApp()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        Task.Run(ServeAsync);
    }

    public string Url { get; }
    public ConcurrentQueue<string> Requests { get; } = new();
    public Func<string, (int Status, string Body)> Answer { get; set; } = _ => (404, "");

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            var request = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
            Requests.Enqueue(request);
            var (status, body) = Answer(request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
