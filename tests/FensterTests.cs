/*
 * Tests for the map window Fenster that run real WinForms windows on the test thread. Each test
 * gets a fresh temp folder and points XDG_DATA_HOME at it, so the saved window-position file and
 * the browser data folder land there. Dispose closes every open form and deletes that folder.
 * Tests poll with Warten, which pumps the message loop so timers and UI-thread continuations can
 * run. Seite answers HTTP on a loopback port that FreierPort picks, so a test can decide when the
 * page is reachable and when it is not.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>Prueft die Aufgaben des Kartenfensters durch Programm.Main und echte Fenster.</summary>
public class FensterTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder; the "N" format gives
    /// 32 hex digits without hyphens.
    /// </summary>
    private readonly string daten = Path.Combine(Path.GetTempPath(), "minimap_test_" + Guid.NewGuid().ToString("N"));

    public FensterTests()
    {
        Directory.CreateDirectory(daten);
        // Jeder Test hat seine eigene Lagedatei; Mono liest XDG_DATA_HOME bei jedem Aufruf.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", daten);
    }

    public void Dispose()
    {
        // ToList takes a copy first, because disposing a form removes it from OpenForms while the
        // loop would still be walking that collection.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
        {
            f.Dispose();
        }
        Directory.Delete(daten, true);
    }

    private string LageDatei
    {
        // The tests expect the position here in the form "x,y,width,height,normal" or "...,max".
        get { return Path.Combine(daten, "fendarex_minimap_extern", "fenster.txt"); }
    }

    private static Fenster Zeigen(string url)
    {
        var fenster = new Fenster(url);
        fenster.Show();
        return fenster;
    }

    private static Label Hinweis(Fenster fenster)
    {
        // Single throws if the window holds no Label or more than one, so every caller also checks
        // that there is exactly one hint label.
        return fenster.Controls.OfType<Label>().Single();
    }

    /// <summary>Pumpt Nachrichten, bis die Bedingung gilt oder die Zeit um ist.</summary>
    private static bool Warten(Func<bool> bis, int ms)
    {
        // The final call to bis() counts a condition that turns true right at the deadline;
        // Warten(() => false, ms) simply pumps messages for ms milliseconds.
        var ende = DateTime.Now.AddMilliseconds(ms);
        while (!bis() && DateTime.Now < ende)
        {
            // Without DoEvents, timers and continuations posted to this UI thread would never run
            // while the test waits.
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return bis();
    }

    [Fact]
    public void Nur_eine_Kopie()
    {
        // The test holds the named mutex as its first owner, so a second program start finds it
        // taken and Main must return within five seconds.
        using (new Mutex(true, "Fendarex_Minimap_Extern_Fenster"))
        {
            var zweite = new Thread(() => typeof(Fenster).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            zweite.IsBackground = true;
            // WinForms needs an STA thread.
            zweite.SetApartmentState(ApartmentState.STA);
            zweite.Start();
            Assert.True(zweite.Join(5000));
        }
    }

    [Fact]
    public void Seite_wird_gezeigt()
    {
        int port = Seite.FreierPort();
        using (new Seite(port))
        {
            var fenster = Zeigen("http://127.0.0.1:" + port + "/");
            // The hint label disappears once the page has loaded.
            Assert.True(Warten(() => !Hinweis(fenster).Visible, 5000));
        }
    }

    [Fact]
    public void Neuer_Versuch_nach_Fehler()
    {
        int port = Seite.FreierPort();
        var fenster = Zeigen("http://127.0.0.1:" + port + "/");
        // Nothing listens yet, so the hint stays up; the server then starts on the same port and
        // the window must retry on its own.
        Assert.False(Warten(() => !Hinweis(fenster).Visible, 3000));
        using (new Seite(port))
        {
            Assert.True(Warten(() => !Hinweis(fenster).Visible, 5000));
        }
    }

    [Fact]
    public void Nur_lokale_Adressen()
    {
        int port = Seite.FreierPort();
        using (new Seite(port))
        {
            var fenster = Zeigen("http://localhost:" + port + "/");
            Assert.False(Warten(() => !Hinweis(fenster).Visible, 3000));
        }
    }

    [Fact]
    public void WebView2_fehlt()
    {
        // Eine Datei, wo der Datenordner des Browsers hin soll.
        string browserDaten = Path.Combine(daten, "fendarex_minimap_extern", "WebView2");
        Directory.CreateDirectory(Path.GetDirectoryName(browserDaten));
        // A plain file where the browser data folder belongs makes CreateDirectory fail; the
        // captured message is the text the hint must end with.
        File.WriteAllText(browserDaten, "");
        var fehler = Assert.ThrowsAny<IOException>(() => Directory.CreateDirectory(browserDaten));

        var fenster = Zeigen("http://127.0.0.1:1/");
        Assert.True(Warten(() => Hinweis(fenster).Text.StartsWith("Die Windows-Komponente WebView2 fehlt.\n"), 3000));
        Assert.EndsWith(fehler.Message, Hinweis(fenster).Text);
        // After 2.5 s the window must still be open despite the failure.
        Warten(() => false, 2500);
        Assert.False(fenster.IsDisposed);
    }

    [Fact]
    public void Waechter_schliesst_nach_vier_Fehlversuchen()
    {
        int port = Seite.FreierPort();
        var fenster = Zeigen("http://127.0.0.1:" + port + "/");
        // Solange der Port nie geantwortet hat, bleibt das Fenster auch nach vier Fehlversuchen offen.
        Assert.False(Warten(() => fenster.IsDisposed, 9000));
        using (new Seite(port))
        {
            // The page answers for 2.5 s and then goes away, so from then on the failures count.
            Warten(() => false, 2500);
        }
        // Der Waechter prueft alle zwei Sekunden: nach fuenf sind es hoechstens drei Fehlversuche.
        Assert.False(Warten(() => fenster.IsDisposed, 5000));
        // The watchdog checks every two seconds, so the fourth failure, around eight seconds in,
        // must close the window within the second five-second wait.
        Assert.True(Warten(() => fenster.IsDisposed, 5000));
    }

    [Fact]
    public void Lage_wird_gemerkt()
    {
        var fenster = Zeigen("http://127.0.0.1:1/");
        fenster.Bounds = new Rectangle(50, 60, 500, 400);
        // Der Fenstermanager braucht einen Moment.
        Warten(() => false, 1000);
        Assert.Equal("50,60,500,400,normal", File.ReadAllText(LageDatei));
        fenster.WindowState = FormWindowState.Maximized;
        Warten(() => false, 1000);
        Assert.Equal(FormWindowState.Maximized, fenster.WindowState);
        // Maximizing keeps the normal bounds in the file and changes only the last field.
        Assert.Equal("50,60,500,400,max", File.ReadAllText(LageDatei));
        fenster.Close();

        // The new window is not shown and must restore the saved bounds and state already in its
        // constructor.
        fenster = new Fenster("http://127.0.0.1:1/");
        Assert.Equal(new Rectangle(50, 60, 500, 400), fenster.Bounds);
        Assert.Equal(FormWindowState.Maximized, fenster.WindowState);
    }

    [Fact]
    public void Lage_ausserhalb_oder_unlesbar()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LageDatei));
        File.WriteAllText(LageDatei, "99999,50,800,600,max");
        var fenster = new Fenster("http://127.0.0.1:1/");
        // With x = 99999 the bounds are off screen and fall back to 100,100,900,900, while "max"
        // is still applied.
        Assert.Equal(new Rectangle(100, 100, 900, 900), fenster.Bounds);
        Assert.Equal(FormWindowState.Maximized, fenster.WindowState);

        File.WriteAllText(LageDatei, "kaputt");
        fenster = new Fenster("http://127.0.0.1:1/");
        // An unparsable line gives the default bounds and Normal.
        Assert.Equal(new Rectangle(100, 100, 900, 900), fenster.Bounds);
        Assert.Equal(FormWindowState.Normal, fenster.WindowState);
    }

    [Fact]
    public void Vollbild_und_zurueck()
    {
        var fenster = Zeigen("http://127.0.0.1:1/");
        fenster.Bounds = new Rectangle(50, 60, 500, 400);
        // Vollbild is private, so the test reaches it through reflection with a bool for on or
        // off.
        var vollbild = typeof(Fenster).GetMethod("Vollbild", BindingFlags.NonPublic | BindingFlags.Instance);

        vollbild.Invoke(fenster, new object[] { true });
        Assert.Equal(FormBorderStyle.None, fenster.FormBorderStyle);
        Assert.Equal(Screen.FromControl(fenster).Bounds, fenster.Bounds);
        // Full screen must not overwrite the saved normal bounds.
        Assert.Equal("50,60,500,400,normal", File.ReadAllText(LageDatei));

        vollbild.Invoke(fenster, new object[] { false });
        Assert.Equal(FormBorderStyle.Sizable, fenster.FormBorderStyle);
        Assert.Equal(new Rectangle(50, 60, 500, 400), fenster.Bounds);
        Assert.Equal(FormWindowState.Normal, fenster.WindowState);

        // Aus dem maximierten Fenster bleiben die normale Lage und "max" gemerkt. Ein neues Fenster,
        // weil Mono nach einem Rahmenwechsel den maximierten Zustand nicht mehr meldet.
        fenster.Close();
        fenster = Zeigen("http://127.0.0.1:1/");
        fenster.WindowState = FormWindowState.Maximized;
        Warten(() => false, 1000);
        vollbild.Invoke(fenster, new object[] { true });
        Warten(() => false, 1000);
        fenster.Close();
        // Going to full screen from a maximized window keeps the earlier normal bounds and "max"
        // in the file.
        Assert.Equal("50,60,500,400,max", File.ReadAllText(LageDatei));
    }

    [Fact]
    public void Browserprozesse_mit_Vorrang()
    {
        // Ein frueherer Test kann den Prozess schon angehoben haben.
        Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Normal;
        // GetProcessInfos lists the current process, so the raised priority shows up on the test
        // process itself.
        Zeigen("http://127.0.0.1:1/");
        // Der Ersatz fuer WebView2 nennt den eigenen Prozess als Browserprozess.
        Assert.True(Warten(() => Process.GetCurrentProcess().PriorityClass == ProcessPriorityClass.AboveNormal, 3000));
    }
}

/// <summary>Eine Testseite auf einem Port von 127.0.0.1, die jede Anfrage beantwortet.</summary>
sealed class Seite : IDisposable
{
    private readonly TcpListener hoerer;

    public Seite(int port)
    {
        hoerer = new TcpListener(IPAddress.Loopback, port);
        hoerer.Start();
        // A background thread does not keep the test process alive.
        new Thread(Antworten) { IsBackground = true }.Start();
    }

    public static int FreierPort()
    {
        // Port 0 lets the system pick a free port, which is freed again at once for Seite to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private void Antworten()
    {
        try
        {
            while (true)
            {
                using (var verbindung = hoerer.AcceptTcpClient())
                {
                    try
                    {
                        var strom = verbindung.GetStream();
                        // One read of up to 4096 bytes takes the request, whose content is
                        // ignored.
                        strom.Read(new byte[4096], 0, 4096);
                        // A Content-Length of 5 matches the five bytes of "Karte", and the using
                        // block closes the connection afterwards.
                        var antwort = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 5\r\n\r\nKarte");
                        strom.Write(antwort, 0, antwort.Length);
                    }
                    catch (IOException) { }
                }
            }
        }
        catch { } // Dispose beendet das Warten auf Verbindungen.
    }

    public void Dispose()
    {
        // Stop makes the waiting AcceptTcpClient throw, which the catch-all turns into the end of
        // the answering thread.
        hoerer.Stop();
    }
}
