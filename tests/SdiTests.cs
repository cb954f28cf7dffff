/*
 * Checks the /invio-sdi.php endpoint of the program shared by the AvviatoConServizi fixture.
 * Richiesta builds a JSON request with mail-server settings and a base64 invoice, and Invia posts
 * it. For refusals, Motivo gives the message that each test compares. After a send, Consegnato
 * opens the message that the services process saved in Servizi.Cartella and checks it against the
 * reply, and Allegato checks its only attachment.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MimeKit;
using Xunit;

namespace RaltaVik.Tests;

public class SdiTests : IClassFixture<AvviatoConServizi>
{
    /// <summary>
    /// The defaults give a valid request on port 4465 with ssl. A null file becomes the bytes of a
    /// minimal XML, so only an explicit empty array sends an empty file.
    /// </summary>
    static JsonObject Richiesta(string nome = "IT01234567890_00001.xml", byte[]? file = null, int porta = 4465, string secure = "ssl") => new()
    {
        ["to"] = "sdi01@pec.fatturapa.it", ["fileName"] = nome, ["fileB64"] = Convert.ToBase64String(file ?? "<Fattura/>"u8.ToArray()),
        ["pec"] = new JsonObject
        {
            ["host"] = "localhost", ["port"] = porta, ["user"] = Servizi.CasellaPec, ["pass"] = Servizi.PasswordPec, ["secure"] = secure,
        },
    };

    static JsonElement Invia(JsonObject richiesta) => Programma.Post("/invio-sdi.php", richiesta);

    static string Motivo(JsonObject richiesta) => Programma.Motivo("/invio-sdi.php", richiesta);

    /// <summary>The message that the stand-in kept under the id in its reply.</summary>
    static MimeMessage Consegnato(JsonElement r)
    {
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        // The saved file is named after the text that follows the last space in risposta, with
        // .eml appended.
        string id = r.GetProperty("risposta").GetString()!.Split(' ').Last();
        var messaggio = MimeMessage.Load(Path.Combine(Servizi.Cartella, id + ".eml"));
        // Matching the reported idMessaggio to the saved Message-ID ties the reply to this file
        // and not to another saved message.
        Assert.Equal(r.GetProperty("idMessaggio").GetString(), messaggio.MessageId);
        return messaggio;
    }

    static void Allegato(MimeMessage m, string nome, string tipo, byte[] file)
    {
        var allegato = (MimePart)m.Attachments.Single();
        Assert.Equal((nome, tipo), (allegato.FileName, allegato.ContentType.MimeType));
        var contenuto = new MemoryStream();
        // Decoding undoes the transfer encoding, so the raw bytes can be compared with what was
        // posted.
        allegato.Content.DecodeTo(contenuto);
        Assert.Equal(file, contenuto.ToArray());
    }

    [Fact]
    public void AccessoSuEntrambeLePorte()
    {
        foreach (var (porta, secure) in new[] { (4465, "ssl"), (4587, "tls") })
        {
            var richiesta = Richiesta(porta: porta, secure: secure);
            richiesta["op"] = "test";
            Assert.True(Invia(richiesta).GetProperty("ok").GetBoolean(), $"porta {porta}");
        }
    }

    [Fact]
    public void InviaDueFatture()
    {
        byte[] xml = "<FatturaElettronica versione=\"FPR12\"/>"u8.ToArray(), p7m = [0x30, 0x80, 0x06, 0x09, 1, 2, 3];
        var m = Consegnato(Invia(Richiesta("IT01234567890_00001.xml", xml)));
        Assert.Equal("Invio fattura IT01234567890_00001.xml", m.Subject);
        Assert.Equal("sdi01@pec.fatturapa.it", m.To.Mailboxes.Single().Address);
        Allegato(m, "IT01234567890_00001.xml", "application/xml", xml);

        // The second send switches to port 4587 with tls and sets its own subject. Its .p7m name
        // is expected to give the application/pkcs7-mime type.
        var firmata = Richiesta("IT01234567890_00002.xml.p7m", p7m, 4587, "tls");
        firmata["subject"] = "Fattura di marzo";
        m = Consegnato(Invia(firmata));
        Assert.Equal("Fattura di marzo", m.Subject);
        Allegato(m, "IT01234567890_00002.xml.p7m", "application/pkcs7-mime", p7m);
    }

    [Fact]
    public void PasswordErrata()
    {
        var richiesta = Richiesta();
        richiesta["pec"]!["pass"] = "sbagliata";
        Assert.Equal("Email o password della PEC errate", Motivo(richiesta));
    }

    [Fact]
    public void RegoleDellInvio()
    {
        var richiesta = Richiesta();
        richiesta["pec"]!["host"] = "";
        Assert.Equal("Parametri PEC incompleti: server, porta, email e password.", Motivo(richiesta));
        richiesta = Richiesta();
        // A longer address that starts with the allowed one is refused, so the match is on the
        // whole address.
        richiesta["to"] = "sdi01@pec.fatturapa.it.altro.example";
        Assert.StartsWith("Destinatario non ammesso", Motivo(richiesta));
        // Letter case and surrounding spaces are tolerated, and the delivered address comes out
        // trimmed and lowercase.
        richiesta["to"] = " SDI01@PEC.FATTURAPA.IT ";
        Assert.Equal("sdi01@pec.fatturapa.it", Consegnato(Invia(richiesta)).To.Mailboxes.Single().Address);
        Assert.Equal("Nome del file fattura non valido", Motivo(Richiesta("fattura.xml")));
        // An empty array, unlike null, reaches the program as an empty file and is refused with
        // the size message.
        Assert.Equal("File fattura mancante o oltre 5 MB", Motivo(Richiesta(file: [])));
    }
}
