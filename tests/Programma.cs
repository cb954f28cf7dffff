using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaltaVik.Tests;

/// <summary>
/// The built program, run as a user would from a copy of its output folder (so that an origini.txt can
/// lie beside it), on the fixed port 47321: one at a time.
/// </summary>
public class Programma : IDisposable
{
    // tests/bin/<Configuration>/net10.0/ -> <project>/bin/<Configuration>/net10.0/
    internal static string Compilato(string progetto) => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../..", progetto, "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0"));

    static readonly string Build = Compilato("src");

    public static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:47321") };

    readonly string cartella = Directory.CreateTempSubdirectory("raltavik-").FullName;
    readonly StringBuilder uscita = new();
    public readonly Process Processo;

    public Programma(string? origini = null, bool attendi = true, IDictionary<string, string>? ambiente = null)
    {
        foreach (string f in Directory.GetFiles(Build, "*", SearchOption.AllDirectories))
        {
            string dest = Path.Combine(cartella, Path.GetRelativePath(Build, f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(f, dest);
        }
        if (origini != null) File.WriteAllText(Path.Combine(cartella, "origini.txt"), origini);
        var psi = new ProcessStartInfo("dotnet", "RaltaVik.dll")
        {
            WorkingDirectory = cartella, RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        foreach (var (k, v) in ambiente ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        Processo = Process.Start(psi)!;
        Processo.OutputDataReceived += (_, e) => { lock (uscita) uscita.AppendLine(e.Data); };
        Processo.BeginOutputReadLine();
        if (!attendi) return;
        for (var fine = DateTime.Now.AddSeconds(60); !Risponde(); Thread.Sleep(200))
            if (DateTime.Now > fine || Processo.HasExited) throw new Exception("Il programma non risponde: " + Uscita);
    }

    public string Uscita { get { lock (uscita) return uscita.ToString(); } }

    public static bool Risponde()
    {
        try { return Http.GetAsync("/stato").Result.IsSuccessStatusCode; } catch { return false; }
    }

    /// <summary>Clicks "Esci" in the tray menu and tells whether the program ended.</summary>
    public bool Esci()
    {
        if (!Processo.HasExited) Processo.StandardInput.WriteLine("Esci");
        return Termina();
    }

    /// <summary>Waits for the end, and for the rest of the output.</summary>
    public bool Termina()
    {
        if (!Processo.WaitForExit(30000)) return false;
        Processo.WaitForExit();
        return true;
    }

    public static HttpResponseMessage Chiedi(HttpMethod metodo, string percorso, string? origine, object? corpo = null)
    {
        var r = new HttpRequestMessage(metodo, percorso) { Content = corpo == null ? null : JsonContent.Create(corpo) };
        if (origine != null) r.Headers.Add("Origin", origine);
        return Http.Send(r);
    }

    /// <summary>A POST from the program's own page.</summary>
    public static JsonElement Post(string percorso, object corpo) =>
        Chiedi(HttpMethod.Post, percorso, "http://127.0.0.1:47321", corpo).Content.ReadFromJsonAsync<JsonElement>().Result;

    /// <summary>The motivo of a refused /invio-ts.php or /invio-sdi.php.</summary>
    public static string Motivo(string percorso, object corpo)
    {
        var r = Post(percorso, corpo);
        Assert.False(r.GetProperty("ok").GetBoolean());
        return r.GetProperty("motivo").GetString()!;
    }

    public void Dispose()
    {
        if (!Esci()) Processo.Kill(true);
        Directory.Delete(cartella, true);
    }
}

/// <summary>One program for all the tests of a class.</summary>
public class Avviato() : Programma(null);
