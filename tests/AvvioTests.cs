/*
 * Starts the built program through Programma and checks its start-up behaviour: the status
 * endpoint and home page, the single-instance rule, and the refusal when port 47321 is taken. It
 * also checks which page origins may call the program, from the built-in list or from an
 * origini.txt placed beside it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace RaltaVik.Tests;

public class AvvioTests
{
    [Fact]
    public void ServeStatoEPaginaEMostraIlMenu()
    {
        using var p = new Programma();
        var stato = JsonDocument.Parse(Programma.Http.GetStringAsync("/stato").Result).RootElement;
        Assert.True(stato.GetProperty("ok").GetBoolean());
        Assert.Equal("RaltaVik", stato.GetProperty("app").GetString());
        Assert.Equal("1.0.0", stato.GetProperty("versione").GetString());
        Assert.Contains("<title>RaltaVik</title>", Programma.Http.GetStringAsync("/").Result);
        // The menu entries appear in the captured standard output.
        Assert.Contains("Apri il gestionale | Esci", p.Uscita);
    }

    [Fact]
    public void UnaSolaIstanzaEdEsci()
    {
        using var p = new Programma();
        // The second copy is not waited for. It must exit on its own without the port error while
        // the first copy keeps answering.
        using var seconda = new Programma(null, attendi: false);
        Assert.True(seconda.Termina());
        Assert.DoesNotContain("La porta", seconda.Uscita);
        Assert.True(Programma.Risponde());
        Assert.True(p.Esci());
        Assert.False(Programma.Risponde());
    }

    [Fact]
    public void PortaOccupata()
    {
        // Holding the port with a plain listener makes the program report the conflict and quit.
        var occupata = new TcpListener(IPAddress.Loopback, 47321);
        occupata.Start();
        try
        {
            using var p = new Programma(null, attendi: false);
            Assert.True(p.Termina());
            Assert.Contains("La porta 47321 è già usata", p.Uscita);
        }
        finally { occupata.Stop(); }
    }

    static HttpResponseMessage Chiedi(string metodo, string percorso, string? origine) =>
        Programma.Chiedi(new HttpMethod(metodo), percorso, origine);

    [Fact]
    public void RegoleDelleOriginiPredefinite()
    {
        using var p = new Programma();
        const string elencata = "https://www.sanitario-web.example";
        // A POST with no Origin, or any request from an unlisted origin, is refused. The program's
        // own address is let through; the 200 here shows only that the origin check passed, since
        // the body is empty.
        Assert.Equal(HttpStatusCode.Forbidden, Chiedi("POST", "/invio-ts.php", null).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, Chiedi("GET", "/stato", "https://altro.example").StatusCode);
        Assert.Equal(HttpStatusCode.OK, Programma.Chiedi(HttpMethod.Post, "/invio-ts.php", "http://127.0.0.1:47321/", new { }).StatusCode);

        // A trailing slash on the origin still matches, and the allowed origin is echoed back
        // without it.
        var r = Chiedi("GET", "/stato", elencata + "/");
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Equal(elencata, r.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // A preflight gets 204 and lists POST among the allowed methods.
        r = Chiedi("OPTIONS", "/firma", elencata);
        Assert.Equal(HttpStatusCode.NoContent, r.StatusCode);
        Assert.Contains("POST", r.Headers.GetValues("Access-Control-Allow-Methods").Single());
        // The same listed origin that passes for the other calls is refused a POST to
        // invio-ts.php.
        Assert.Equal(HttpStatusCode.Forbidden, Chiedi("POST", "/invio-ts.php", elencata).StatusCode);
    }

    [Fact]
    public void OriginiTxtSostituisceLElenco()
    {
        // Comment lines and blank lines are ignored, and the remaining entry is trimmed of spaces
        // and its trailing slash. Once the file exists, the built-in origin is no longer accepted,
        // and the text of a commented line is not treated as an origin.
        using var p = new Programma("# pagine ammesse\n\n  https://studio.example/  \n#https://commento.example\n");
        Assert.Equal(HttpStatusCode.OK, Chiedi("GET", "/certificati", "https://studio.example").StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, Chiedi("GET", "/stato", "https://www.sanitario-web.example").StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, Chiedi("GET", "/stato", "#https://commento.example").StatusCode);
    }
}
