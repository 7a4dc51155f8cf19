using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>Prueft die Aufgaben des Kartenfensters durch Programm.Main und echte Fenster.</summary>
public class FensterTests : IDisposable
{
    private readonly string daten = Path.Combine(Path.GetTempPath(), "minimap_test_" + Guid.NewGuid().ToString("N"));

    public FensterTests()
    {
        Directory.CreateDirectory(daten);
        // Jeder Test hat seine eigene Lagedatei; Mono liest XDG_DATA_HOME bei jedem Aufruf.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", daten);
    }

    public void Dispose()
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
        {
            f.Dispose();
        }
        Directory.Delete(daten, true);
    }

    [Fact]
    public void Nur_eine_Kopie()
    {
        using (new Mutex(true, "Fendarex_Minimap_Extern_Fenster"))
        {
            var zweite = new Thread(() => typeof(Fenster).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            zweite.IsBackground = true;
            zweite.SetApartmentState(ApartmentState.STA);
            zweite.Start();
            Assert.True(zweite.Join(5000));
        }
    }
}
