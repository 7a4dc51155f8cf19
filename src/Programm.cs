/*
 * Shows a local map page in an embedded browser window, allowing only one running copy. Main hands
 * the address to Fenster, whose Load handler creates the browser environment, locks down its
 * settings and navigates. Failed loads keep a hint label on top and retry after two seconds. A
 * watchdog timer probes the server's port and closes the window after repeated misses. Window
 * bounds are saved to a text file after each change and read back at startup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Die externe Minimap: ein WebView2-Fenster, das die Karte vom lokalen
/// Server anzeigt.
/// </summary>
static class Programm
{
    [STAThread]
    static void Main(string[] args)
    {
        // Nur ein Fenster.
        using (var mutex = new Mutex(true, "Fendarex_Minimap_Extern_Fenster", out bool neu))
        {
            if (!neu)
            {
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Adresse wird unveraendert durchgereicht.
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:5190/";
            Application.Run(new Fenster(url));
        }
    }
}

/// <summary>
/// Holds the browser, the hint overlay, two timers, the fullscreen restore state and the watchdog
/// counters; all handlers run on the UI thread.
/// </summary>
class Fenster : Form
{
    private readonly string url;
    private readonly WebView2 web;
    private readonly string ordner;
    private readonly System.Windows.Forms.Timer neuVersuch;
    private readonly Label hinweis;

    /// <summary>
    /// These three values are only meaningful while vollbild is true; Vollbild fills them when
    /// entering fullscreen and reads them back when leaving it.
    /// </summary>
    private FormBorderStyle alterRahmen;
    private FormWindowState alterZustand;
    private Rectangle alteLage;
    private bool vollbild;
    private readonly System.Windows.Forms.Timer waechter;
    /// <summary>
    /// warDa becomes true on the first successful probe, and fehlt counts consecutive failed probes
    /// after that.
    /// </summary>
    private bool warDa;
    private int fehlt;

    public Fenster(string url)
    {
        web = new WebView2();
        // The saved window position and the WebView2 user data both live under this folder.
        ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "fendarex_minimap_extern");

        this.url = url;

        Text = "Fendarex Minimap extern";
        BackColor = Color.FromArgb(12, 13, 13);
        StartPosition = FormStartPosition.Manual;

        // Kleinste Groesse, die noch zu gebrauchen ist.
        MinimumSize = new Size(240, 240);
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch { }

        // Runs before the event handlers below are attached, so the loaded bounds are not written
        // straight back to the file.
        LageLaden();

        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);

        // Hinweis liegt ueber dem Browser, bis die Seite geladen ist.
        hinweis = new Label();
        hinweis.Dock = DockStyle.Fill;
        hinweis.TextAlign = ContentAlignment.MiddleCenter;
        hinweis.ForeColor = Color.FromArgb(184, 192, 188);
        hinweis.Font = new Font("Segoe UI", 12f);
        hinweis.Text = "Warte auf World of Tanks ...";
        Controls.Add(hinweis);
        // The label is added after the browser, so BringToFront is needed to lay it over the
        // browser until a navigation succeeds.
        hinweis.BringToFront();

        // Schlaegt das Laden fehl, wird nach zwei Sekunden neu versucht.
        neuVersuch = new System.Windows.Forms.Timer();
        neuVersuch.Interval = 2000;
        neuVersuch.Tick += (s, e) =>
        {
            // The timer stops itself, so each failed navigation triggers exactly one retry;
            // NavigationCompleted starts it again if the retry also fails.
            neuVersuch.Stop();
            if (web.CoreWebView2 != null)
            {
                web.CoreWebView2.Navigate(url);
            }
        };

        Load += async (s, e) =>
        {
            CoreWebView2Environment umgebung;
            try
            {
                umgebung = await CoreWebView2Environment.CreateAsync(null, Path.Combine(ordner, "WebView2"),
                    new CoreWebView2EnvironmentOptions(
                        // Hintergrund-Drosselung und GPU aus.
                        "--disable-background-timer-throttling --disable-renderer-backgrounding " +
                        "--disable-backgrounding-occluded-windows --disable-features=CalculateNativeWinOcclusion " +
                        "--disable-gpu --disable-gpu-compositing"));

                await web.EnsureCoreWebView2Async(umgebung);
            }
            catch (Exception ex)
            {
                hinweis.Text = "Die Windows-Komponente WebView2 fehlt.\n" +
                               "Bitte \"Microsoft Edge WebView2 Runtime\" installieren.\n\n" +
                               ex.Message;
                // The hint keeps showing the error and no navigation takes place, but the watchdog
                // timer keeps running.
                return;
            }

            // Alle Browserprozesse laufen mit erhoehter Prioritaet, auch neu
            // hinzukommende.
            Vorrang(umgebung);
            // Processes that the browser starts later are raised as well, because the whole
            // process list is walked again on every change.
            umgebung.ProcessInfosChanged += (s2, e2) => Vorrang(umgebung);

            var c = web.CoreWebView2;
            c.Settings.AreDefaultContextMenusEnabled = false;
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.AreBrowserAcceleratorKeysEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.IsZoomControlEnabled = false;
            c.Settings.IsSwipeNavigationEnabled = false;
            c.Settings.IsPinchZoomEnabled = false;

            // Neue Fenster werden unterdrueckt.
            c.NewWindowRequested += (s2, e2) => e2.Handled = true;
            c.NavigationStarting += (s2, e2) =>
            {
                // Nur lokale Adressen.
                if (!e2.Uri.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                {
                    e2.Cancel = true;
                }
            };

            c.NavigationCompleted += (s2, e2) =>
            {
                if (e2.IsSuccess)
                {
                    hinweis.Visible = false;
                    return;
                }
                hinweis.Visible = true;
                hinweis.BringToFront();
                // Each failed attempt restarts the two-second retry, and the page is reloaded
                // until one navigation succeeds.
                neuVersuch.Start();
            };

            // Vollbild der Seite auf das Fenster uebertragen.
            c.ContainsFullScreenElementChanged += (s2, e2) => Vollbild(c.ContainsFullScreenElement);

            c.Navigate(url);
        };

        // Antwortet der Server der Karte nach erstem Erfolg viermal in Folge
        // nicht mehr, beendet sich das Programm.
        waechter = new System.Windows.Forms.Timer();
        waechter.Interval = 2000;
        waechter.Tick += (s, e) =>
        {
            if (SpielDa())
            {
                warDa = true;
                fehlt = 0;
                return;
            }
            if (!warDa)
            {
                return; // Noch nie gefunden.
            }
            // Ticks come every 2000 ms, so after the last successful probe the window closes on
            // the fourth miss, roughly eight seconds later; before the first success it never
            // closes.
            if (++fehlt >= 4)
            {
                waechter.Stop();
                Close();
            }
        };
        waechter.Start();

        // Jede Veraenderung merken, nicht erst beim Beenden.
        FormClosing += (s, e) => LageSpeichern();
        ResizeEnd += (s, e) => LageSpeichern();
        SizeChanged += (s, e) =>
        {
            // Size changes while the form is not yet visible are not saved.
            if (Visible)
            {
                LageSpeichern();
            }
        };
    }

    /// <summary>Ob auf dem Port der Karte noch jemand zuhoert.</summary>
    private bool SpielDa()
    {
        try
        {
            // A malformed address throws here and counts as a failed probe.
            var adresse = new Uri(url);
            using (var tcp = new TcpClient())
            {
                var warten = tcp.BeginConnect(adresse.Host, adresse.Port, null, null);
                // Blocks the UI thread for at most 300 ms per watchdog tick; a connection that is
                // not accepted within that time counts as absent.
                if (!warten.AsyncWaitHandle.WaitOne(300))
                {
                    return false;
                }
                tcp.EndConnect(warten);
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Setzt den eigenen Prozess und alle Prozesse von WebView2 auf
    /// erhoehte Prioritaet.
    /// </summary>
    private static void Vorrang(CoreWebView2Environment umgebung)
    {
        try
        {
            using (var selbst = Process.GetCurrentProcess())
            {
                selbst.PriorityClass = ProcessPriorityClass.AboveNormal;
            }
        }
        catch { }

        try
        {
            foreach (CoreWebView2ProcessInfo eintrag in umgebung.GetProcessInfos())
            {
                try
                {
                    using (var prozess = Process.GetProcessById(eintrag.ProcessId))
                    {
                        // Checking before setting skips processes that are already raised; any process
                        // that exits or refuses access is skipped by its own catch, so the loop
                        // continues.
                        if (prozess.PriorityClass != ProcessPriorityClass.AboveNormal)
                        {
                            prozess.PriorityClass = ProcessPriorityClass.AboveNormal;
                        }
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    private void Vollbild(bool an)
    {
        // Repeated notifications with the same state are ignored, so the saved restore state is
        // never overwritten by the fullscreen bounds.
        if (an == vollbild)
        {
            return;
        }
        vollbild = an;
        if (an)
        {
            alterRahmen = FormBorderStyle;
            alterZustand = WindowState;
            alteLage = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            FormBorderStyle = FormBorderStyle.None;
            // The state is set to Normal first so that Bounds can cover the whole screen the
            // window is on, even if it was maximized.
            WindowState = FormWindowState.Normal;
            Bounds = Screen.FromControl(this).Bounds;
            return;
        }
        FormBorderStyle = alterRahmen;
        // The bounds are restored while the window is still Normal, and only then is the old state
        // applied again, so a maximized window returns to its previous normal size.
        Bounds = alteLage;
        WindowState = alterZustand;
    }

    private string LageDatei
    {
        get { return Path.Combine(ordner, "fenster.txt"); }
    }

    private void LageLaden()
    {
        // These defaults stay if the file is missing or cannot be parsed.
        Bounds = new Rectangle(100, 100, 900, 900);
        try
        {
            string[] teile = File.ReadAllText(LageDatei).Split(',');
            var lage = new Rectangle(int.Parse(teile[0]), int.Parse(teile[1]), int.Parse(teile[2]), int.Parse(teile[3]));
            // Nur uebernehmen, wenn die Lage auf einem vorhandenen Bildschirm liegt.
            foreach (Screen schirm in Screen.AllScreens)
            {
                // Example: "2000,50,800,600,max" with a single 1920-pixel-wide screen intersects
                // no working area, so the default bounds stay, but the window still opens
                // maximized.
                if (schirm.WorkingArea.IntersectsWith(lage))
                {
                    Bounds = lage;
                    break;
                }
            }
            if (teile.Length > 4 && teile[4] == "max")
            {
                WindowState = FormWindowState.Maximized;
            }
        }
        catch { }
    }

    private void LageSpeichern()
    {
        try
        {
            Directory.CreateDirectory(ordner);
            // In fullscreen the bounds from before fullscreen are saved, and when maximized
            // RestoreBounds supplies the normal size, so the file always holds a normal-state
            // rectangle.
            Rectangle lage = vollbild ? alteLage : WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            File.WriteAllText(LageDatei, string.Format("{0},{1},{2},{3},{4}",
                lage.X, lage.Y, lage.Width, lage.Height,
                (vollbild ? alterZustand : WindowState) == FormWindowState.Maximized ? "max" : "normal"));
        }
        catch { }
    }
}
