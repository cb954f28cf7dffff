/*
 * Checks the /invio-ts.php endpoint of the program shared by the AvviatoConServizi fixture.
 * Richiesta wraps an operation, the studio's credentials and a list of invoice objects built by
 * Fattura. Invia posts the request, and Motivo gives the message compared for refusals. Accolto
 * requires a successful answer with codiceEsito 000 and loads the XML that the services process
 * saved under the returned protocollo, so tests can inspect the fields the program produced.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Xunit;

namespace RaltaVik.Tests;

public class SistemaTsTests : IClassFixture<AvviatoConServizi>
{
    const string Paziente = "BNCNNA85M41F205X";

    /// <summary>
    /// The certificate is read from Servizi.Cartella. The studio fiscal code is given in lowercase,
    /// and the insert test expects it uppercase in the saved XML.
    /// </summary>
    static JsonObject Richiesta(string operazione, params JsonObject[] documenti) => new()
    {
        ["operazione"] = operazione,
        ["cert"] = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Servizi.Cartella, "SanitelCF.cer"))),
        ["ts"] = new JsonObject
        {
            ["username"] = Servizi.UtenteTs, ["password"] = Servizi.PasswordTs, ["pincode"] = Servizi.PincodeTs,
            ["ambiente"] = "test", ["cf"] = "rssmra80a01h501u", ["piva"] = "123 456 789 03", ["codProp"] = "",
        },
        ["documenti"] = new JsonArray(documenti),
    };

    /// <summary>
    /// importo is a decimal with two places. 80.00m serializes as 80.00 and is accepted, while 80m
    /// and 80.5m serialize as 80 and 80.5 and are refused by the rules test.
    /// </summary>
    static JsonObject Fattura(string numero = "1/2026", string pagamento = "2026-03-10", decimal importo = 80.00m) => new()
    {
        ["numero"] = numero, ["dataEmissione"] = "2026-03-10", ["dataPagamento"] = pagamento,
        ["importo"] = importo, ["tipoSpesa"] = "SP", ["cf"] = Paziente,
    };

    static JsonElement Invia(JsonObject richiesta) => Programma.Post("/invio-ts.php", richiesta);

    static string Motivo(JsonObject richiesta) => Programma.Motivo("/invio-ts.php", richiesta);

    /// <summary>The file that the stand-in kept under the answer's protocollo.</summary>
    static XElement Accolto(JsonElement r)
    {
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        Assert.Equal("000", r.GetProperty("codiceEsito").GetString());
        return XElement.Load(Path.Combine(Servizi.Cartella, r.GetProperty("protocollo").GetString() + ".xml"));
    }

    [Fact]
    public void VerificaCredenziali()
    {
        var r = Invia(Richiesta("test"));
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.Equal("test", r.GetProperty("ambiente").GetString());
    }

    [Fact]
    public void InviaECancellaDueFatture()
    {
        // A payment date earlier than the issue date is expected to set flagPagamentoAnticipato to
        // 1.
        var anticipata = Fattura(pagamento: "2026-03-01");
        var opposta = Fattura("2/2026", importo: 120.50m);
        // Dropping the patient code and setting opposizione yields a document with no cfCittadino
        // and with flagOpposizione set to 1.
        opposta.Remove("cf");
        opposta["opposizione"] = true;
        opposta["naturaIVA"] = "N4";
        var xml = Accolto(Invia(Richiesta("I", anticipata, opposta)));
        Assert.Equal("RSSMRA80A01H501U", xml.Element("proprietario")!.Element("cfProprietario")!.Value);
        var (prima, seconda) = (xml.Elements("documentoSpesa").First(), xml.Elements("documentoSpesa").Last());
        Assert.Equal("1", prima.Element("flagPagamentoAnticipato")!.Value);
        Assert.Equal(Paziente, prima.Element("cfCittadino")!.Value);
        Assert.Equal("I", prima.Element("flagOperazione")!.Value);
        Assert.Null(seconda.Element("cfCittadino"));
        Assert.Equal("1", seconda.Element("flagOpposizione")!.Value);
        Assert.Equal("N4", seconda.Element("voceSpesa")!.Element("naturaIVA")!.Value);

        var cancella = Richiesta("C", Fattura());
        // The cancellation goes to produzione. codProp, split at its hyphens, fills the first
        // three children of proprietario.
        cancella["ts"]!["ambiente"] = "produzione";
        cancella["ts"]!["codProp"] = "190-201-123456";
        var r = Invia(cancella);
        xml = Accolto(r);
        Assert.Equal("produzione", r.GetProperty("ambiente").GetString());
        // Lowercasing first makes the host check independent of letter case.
        Assert.Contains("invioss730p.sanita.finanze.it", r.GetProperty("descrizioneEsito").GetString()!.ToLowerInvariant());
        Assert.Equal("C", xml.Element("documentoSpesa")!.Element("flagOperazione")!.Value);
        Assert.Equal(["190", "201", "123456"], xml.Element("proprietario")!.Elements().Take(3).Select(e => e.Value));
    }

    [Fact]
    public void CredenzialiErrate()
    {
        var richiesta = Richiesta("I", Fattura());
        richiesta["ts"]!["password"] = "sbagliata";
        Assert.Equal("Username o password del Sistema TS errati (o scaduti).", Motivo(richiesta));
        richiesta = Richiesta("I", Fattura());
        richiesta["ts"]!["pincode"] = "0000000000";
        // A wrong pincode is reported with the service's result code, which is checked only by
        // prefix.
        Assert.StartsWith("Esito 002: Pincode", Motivo(richiesta));
    }

    [Fact]
    public void RegoleDeiDati()
    {
        var vuota = Richiesta("I", Fattura());
        // The replaced ts has no credentials, a 15-character fiscal code and a 10-digit VAT
        // number. All five are expected to be listed as missing, so codes that are too short count
        // as absent.
        vuota["ts"] = new JsonObject { ["cf"] = "RSSMRA80A01H501", ["piva"] = "1234567890" };
        Assert.Equal("In Dati studio mancano: username, password, pincode, codice fiscale dello studio, partita IVA.", Motivo(vuota));
        Assert.Equal("Operazione non riconosciuta", Motivo(Richiesta("X", Fattura())));
        Assert.Equal("Nessuna fattura da inviare", Motivo(Richiesta("I")));
        // With an invalid number, the message names the invoice by its position; later messages
        // name it by its number.
        Assert.Equal("Fattura 1: numero non valido", Motivo(Richiesta("I", Fattura("1 2026"))));
        Assert.Equal("Fattura 1/2026: date non valide", Motivo(Richiesta("I", Fattura(pagamento: "10/03/2026"))));
        Assert.Equal("Fattura 1/2026: importo non valido", Motivo(Richiesta("I", Fattura(importo: 80m))));
        Assert.Equal("Fattura 1/2026: importo non valido", Motivo(Richiesta("I", Fattura(importo: 80.5m))));
        var senzaCf = Fattura();
        senzaCf["cf"] = "BNCNNA85M41";
        Assert.Equal("Fattura 1/2026: codice fiscale del paziente non valido", Motivo(Richiesta("I", senzaCf)));
        var tipo = Fattura();
        tipo["tipoSpesa"] = "XX";
        Assert.Equal("Fattura 1/2026: tipo spesa non valido", Motivo(Richiesta("I", tipo)));
    }
}
