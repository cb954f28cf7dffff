using System.Diagnostics;

namespace RaltaVik.Tests;

/// <summary>The stand-in for the outside services (stubs/Servizi), started once for the whole run.</summary>
public static class Servizi
{
    public const string UtenteTs = "utente-ts", PasswordTs = "segreta-ts", PincodeTs = "1234567890";
    public const string CasellaPec = "studio@pec.example", PasswordPec = "segreta-pec";
    public static readonly string Cartella = Directory.CreateTempSubdirectory("servizi-").FullName;

    static Servizi()
    {
        var p = Process.Start(new ProcessStartInfo("dotnet",
            [Path.Combine(Programma.Compilato("stubs/Servizi"), "Servizi.dll"), Cartella, UtenteTs, PasswordTs, PincodeTs, CasellaPec, PasswordPec])
            { RedirectStandardOutput = true })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { p.Kill(true); Directory.Delete(Cartella, true); };
        for (string? riga = ""; riga?.StartsWith("Servizi pronti") != true; riga = p.StandardOutput.ReadLine())
            if (riga == null) throw new Exception("Servizi non partiti");
    }

    public static Dictionary<string, string> Ambiente => new()
    {
        ["HTTPS_PROXY"] = "http://127.0.0.1:3128",
        ["SSL_CERT_FILE"] = Path.Combine(Cartella, "ca.pem"),
    };
}

/// <summary>One program for all the tests of a class, reaching the stand-in services.</summary>
public class AvviatoConServizi() : Programma(null, ambiente: Servizi.Ambiente);
