/*
 * Runs a single-instance tray program that hosts a web server on loopback and opens its front end
 * in an app-style browser window. Main builds the server and installs a middleware that filters
 * every request by Origin before the static files and endpoints. It then maps status, certificate
 * listing, signing and two POST routes handled by Invii. Signing input is decoded on the request
 * thread and run through Firma.Esegui on the hidden form's thread via Invoke. The server starts
 * before the tray icon and message loop, and it stops after Application.Run returns.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Win32;

namespace RaltaVik;

/// <summary>
/// Id carries the certificate thumbprint and Dati carries the document in Base64.
/// </summary>
public record RichiestaFirma(string Id, string NomeFile, string Dati);

public static class Program
{
    public const int Porta = 47321;
    public static readonly string Locale = $"http://127.0.0.1:{Porta}";

    /// <summary>
    /// Hidden form that is never shown; it gives ui.Invoke a target on the Main thread, whose
    /// message loop is Application.Run.
    /// </summary>
    static Form ui = null!;

    [STAThread]
    public static void Main()
    {
        // A second launch finds the mutex already owned, so it only opens a window on the running
        // server and exits.
        using var mutex = new Mutex(true, "RaltaVik.Desktop", out bool prima);
        if (!prima) { ApriFinestra(); return; }

        ApplicationConfiguration.Initialize();
        ui = new Form { ShowInTaskbar = false, WindowState = FormWindowState.Minimized, Opacity = 0 };
        _ = ui.Handle; // crea l'handle in questo thread UI

        string radice = Path.Combine(AppContext.BaseDirectory, "www");
        var origini = LeggiOrigini();

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = radice,
        });
        builder.WebHost.UseUrls(Locale);
        builder.Logging.ClearProviders();
        var srv = builder.Build();

        var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        // Senza Origin passano solo GET e HEAD; le pagine dell'elenco delle
        // origini possono usare soltanto /stato, /certificati e /firma.
        srv.Use(async (ctx, next) =>
        {
            // The trailing slash is trimmed so the value matches origini entries, which
            // LeggiOrigini trims the same way.
            string origine = ctx.Request.Headers.Origin.ToString().TrimEnd('/');
            string cammino = ctx.Request.Path.Value ?? "";
            // Without an Origin header, only GET and HEAD count as local; with one, the origin
            // must equal this server's own address.
            bool dallaRadice = origine.Length == 0
                ? HttpMethods.IsGet(ctx.Request.Method) || HttpMethods.IsHead(ctx.Request.Method)
                : origine.Equals(Locale, StringComparison.OrdinalIgnoreCase);
            var endpointAperto = cammino is "/stato" or "/certificati" or "/firma";
            // Example: a listed origin posting to /firma passes and gets CORS headers, while the
            // same origin posting to /invio-sdi.php, or an unlisted one posting to /firma, gets
            // 403.
            bool daAltraPagina = !dallaRadice && origine.Length > 0 && endpointAperto && origini.Contains(origine);

            if (!dallaRadice && !daAltraPagina)
            {
                ctx.Response.StatusCode = 403;
                await ctx.Response.WriteAsJsonAsync(new { ok = false, errore = "Accesso non consentito da " + origine });
                return;
            }
            if (daAltraPagina)
            {
                ctx.Response.Headers["Access-Control-Allow-Origin"] = origine;
                ctx.Response.Headers["Vary"] = "Origin";
                ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                // A CORS preflight stops here with 204 and never reaches the endpoints.
                if (HttpMethods.IsOptions(ctx.Request.Method))
                {
                    ctx.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                    ctx.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
                    ctx.Response.StatusCode = 204;
                    return;
                }
            }
            ctx.Response.Headers["Cache-Control"] = "no-store";
            await next();
        });

        // The static files come after the filter, so the pages also need a GET without Origin, or
        // a request from this server.
        srv.UseDefaultFiles();
        srv.UseStaticFiles();

        srv.MapGet("/stato", () => Results.Json(new { ok = true, app = "RaltaVik", versione = "1.0.0" }));

        srv.MapGet("/certificati", () =>
        {
            try { return Results.Json(new { ok = true, certificati = Firma.Certificati() }); }
            catch (Exception e) { return Results.Json(new { ok = false, errore = e.Message }); }
        });

        srv.MapPost("/firma", async (HttpRequest req) =>
        {
            try
            {
                RichiestaFirma? r = await JsonSerializer.DeserializeAsync<RichiestaFirma>(req.Body, json);
                if (r?.Id is null || r.Dati is null)
                    return Results.Json(new { ok = false, errore = "Richiesta incompleta" });
                // Invalid Base64 throws a FormatException, reported through the generic catch; the
                // 5 MB cap (5,242,880 bytes) applies to the decoded bytes.
                byte[] dati = Convert.FromBase64String(r.Dati);
                if (dati.Length == 0 || dati.Length > 5 * 1024 * 1024)
                    return Results.Json(new { ok = false, errore = "Documento vuoto o oltre 5 MB" });

                (byte[] firma, string soggetto) esito = default;
                Exception? errore = null;
                // Blocks until Esegui finishes on the UI thread, so any PIN prompt runs on the
                // thread pumping messages. Exceptions are captured there and rethrown here so the
                // catches below handle them.
                ui.Invoke(() =>
                {
                    try { esito = Firma.Esegui(r.Id, dati); }
                    catch (Exception e) { errore = e; }
                });
                if (errore is not null) throw errore;
                // esito.firma is null only in the default tuple, hence the empty-array fallback.
                return Results.Json(new { ok = true, firma = Convert.ToBase64String(esito.firma ?? []), soggetto = esito.soggetto });
            }
            catch (CryptographicException e)
            {
                return Results.Json(new { ok = false, errore = "Firma non eseguita: PIN errato, operazione annullata o dispositivo non inserito (" + e.Message.Trim() + ")" });
            }
            catch (Exception e)
            {
                return Results.Json(new { ok = false, errore = e.Message });
            }
        });

        srv.MapPost("/invio-ts.php", (HttpRequest req) => Invii.SistemaTs(req));
        srv.MapPost("/invio-sdi.php", (HttpRequest req) => Invii.Sdi(req));

        // Starts synchronously; a port that is already taken raises IOException, and returning
        // then exits before any tray icon is created.
        try { srv.StartAsync().GetAwaiter().GetResult(); }
        catch (IOException)
        {
            MessageBox.Show($"La porta {Porta} è già usata da un altro programma (forse Dorrotec Firma).\n" +
                "Chiudilo dall'icona vicino all'orologio e riapri il gestionale.",
                "RaltaVik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var icona = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? System.Drawing.SystemIcons.Application,
            Text = "Dorrotec Gestionale Sanitario",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip(),
        };
        icona.ContextMenuStrip.Items.Add("Apri il gestionale", null, (_, _) => ApriFinestra());
        icona.ContextMenuStrip.Items.Add("Esci", null, (_, _) => Application.Exit());
        icona.DoubleClick += (_, _) => ApriFinestra();

        ApriFinestra();
        // Runs without a main form until Esci calls Application.Exit; the icon is then hidden and
        // the server stopped.
        Application.Run(); // finché non esce dal ContextMenuStrip "Esci"
        icona.Visible = false;
        srv.StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>Finestra senza schede né cornice: il gestionale è l'app.</summary>
    public static void ApriFinestra()
    {
        string url = Locale + "/";
        // If launching msedge.exe throws, the URL goes to the shell's default handler; a second
        // failure is ignored.
        try { Process.Start(new ProcessStartInfo("msedge.exe", "--app=" + url) { UseShellExecute = true }); }
        catch
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }
    }

    /// <summary>
    /// Each line is trimmed and loses trailing slashes, and blank or # lines are dropped; matching
    /// ignores case. Without origini.txt, two built-in origins are used.
    /// </summary>
    private static HashSet<string> LeggiOrigini()
    {
        string percorso = Path.Combine(AppContext.BaseDirectory, "origini.txt");
        if (!File.Exists(percorso))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "https://www.sanitario-web.example", "https://sanitario-web.example" };
        return File.ReadAllLines(percorso)
            .Select(l => l.Trim().TrimEnd('/'))
            .Where(l => l.Length > 0 && !l.StartsWith('#'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
