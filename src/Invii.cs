/*
 * Two request handlers read a JSON body and always answer with JSON. SistemaTs turns a list of
 * invoices into an XML of expense documents, zips it, wraps it in a SOAP envelope and posts it to
 * the Sistema TS test or production endpoint. Sdi logs into an SMTP mailbox and mails one invoice
 * file to an SDI address. Both read fields through the shared S and B helpers and turn a
 * validation failure or a thrown exception into Errore's ok=false reply with a motivo text. The
 * pincode and the tax codes are RSA-encrypted with the public key of the certificate sent in the
 * request body.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MimeKit;

namespace RaltaVik
{
    public static class Invii
    {
        /// <summary>
        /// Shared by every SistemaTs call. A reply slower than 90 seconds makes SendAsync throw,
        /// and the handler's catch turns that into an Errore carrying the exception message.
        /// </summary>
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

        /// <summary>
        /// Keyed by ambiente. SistemaTs maps every ambiente other than produzione to test, so the
        /// lookup when sending always finds a key.
        /// </summary>
        static readonly Dictionary<string, string> EndpointTs = new()
        {
            ["test"]       = "https://invioSS730pTest.sanita.finanze.it/InvioTelematicoSS730pMtomWeb/InvioTelematicoSS730pMtomPort",
            ["produzione"] = "https://invioSS730p.sanita.finanze.it/InvioTelematicoSS730pMtomWeb/InvioTelematicoSS730pMtomPort"
        };

        /// <summary>
        /// Failures still go out with the default 200 status, so callers must read ok and motivo
        /// rather than the HTTP code.
        /// </summary>
        static IResult Errore(string m) => Results.Json(new { ok = false, motivo = m });

        /// <summary>
        /// Strings come back as they are and numbers as their raw JSON text, so 120.50 stays 120.50
        /// and does not become 120.5. Anything else gives an empty string: a missing property, a
        /// boolean, or a non-object such as the default JsonElement.
        /// </summary>
        static string S(JsonElement e, string n) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v)
                ? v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Number => v.GetRawText(), _ => "" }
                : "";

        /// <summary>
        /// True only for a JSON true; the string true, the number 1 or a missing property all give
        /// false.
        /// </summary>
        static bool B(JsonElement e, string n) =>
            e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Checks run in order: studio data, certificate, operation, then each invoice. The first
        /// failing invoice stops the whole send, so nothing reaches Sistema TS unless every
        /// document passes.
        /// </summary>
        public static async Task<IResult> SistemaTs(HttpRequest req)
        {
            try
            {
                // Malformed JSON throws here and ends up in the outer catch as an Errore.
                using var json = await JsonDocument.ParseAsync(req.Body);
                var root = json.RootElement;
                string op = S(root, "operazione");   // "I" nuova, "C" cancellazione, "test" verifica credenziali
                // When ts is absent, the default element makes every S call below return empty, so
                // the reply names all the studio fields at once.
                var ts = root.TryGetProperty("ts", out var v) ? v : default;
                string username = S(ts, "username"), password = S(ts, "password"), pincode = S(ts, "pincode");
                string amb = S(ts, "ambiente") == "produzione" ? "produzione" : "test";
                string studioCf = S(ts, "cf").ToUpperInvariant();
                // Keeps digits only, so 12 345 678 901 becomes 12345678901 and passes the
                // eleven-digit check.
                string studioPiva = Regex.Replace(S(ts, "piva"), @"\D", "");
                string codProp = S(ts, "codProp").ToUpperInvariant();

                // Collects every missing or malformed studio field, so one reply names them all
                // instead of one per attempt.
                List<string> manca = new();
                if (username == "") manca.Add("username");
                if (password == "") manca.Add("password");
                if (pincode == "") manca.Add("pincode");
                if (!Regex.IsMatch(studioCf, "^[A-Z0-9]{16}$")) manca.Add("codice fiscale dello studio");
                if (!Regex.IsMatch(studioPiva, @"^\d{11}$")) manca.Add("partita IVA");
                if (manca.Count > 0) return Errore("In Dati studio mancano: " + string.Join(", ", manca) + ".");

                // The certificate arrives base64 in cert. When it is absent, S gives an empty
                // string and the decoded array is empty, so an empty or unreadable certificate
                // fails here and is reported through the catch.
                using var certTs = new X509Certificate2(
                    Convert.FromBase64String(S(root, "cert")));
                using var rsa = certTs.GetRSAPublicKey()
                    ?? throw new InvalidOperationException("Il certificato SanitelCF non contiene una chiave RSA");

                // dati sensibili cifrati con la chiave pubblica RSA (PKCS#1 v1.5)
                string Cifra(string s) =>
                    Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(s), RSAEncryptionPadding.Pkcs1));

                // The test operation answers after the studio fields and the certificate key are
                // checked but before any network call. It proves only that the data is present and
                // readable.
                if (op == "test")
                    return Results.Json(new { ok = true, ambiente = amb,
                        messaggio = "Credenziali presenti e certificato leggibile." });
                if (op != "I" && op != "C") return Errore("Operazione non riconosciuta");
                if (!root.TryGetProperty("documenti", out var docs) || docs.ValueKind != JsonValueKind.Array || docs.GetArrayLength() == 0)
                    return Errore("Nessuna fattura da inviare");

                var proprietario = new XElement("proprietario");
                // codProp splits on dashes into region, ASL and SSA: 120-201-000123 gives three
                // codes written before cfProprietario. An empty first part, or a count other than
                // three, sends cfProprietario alone.
                var codProp3 = codProp.Split('-');
                if (codProp3.Length == 3 && codProp3[0] != "")   // vuoto: invio dal proprio studio
                    proprietario.Add(new XElement("codiceRegione", codProp3[0]),
                                new XElement("codiceAsl", codProp3[1]),
                                new XElement("codiceSSA", codProp3[2]));
                proprietario.Add(new XElement("cfProprietario", Cifra(studioCf)));

                var prec = new XElement("precompilata", proprietario);
                // One-based position, used in the message when the invoice number itself is
                // invalid and cannot name the invoice.
                int progr = 0;
                foreach (var d in docs.EnumerateArray())
                {
                    progr++;
                    string num = S(d, "numero"), emiss = S(d, "dataEmissione"), pag = S(d, "dataPagamento"),
                           importo = S(d, "importo"), tipoSpesa = S(d, "tipoSpesa"), cf = S(d, "cf").ToUpperInvariant();
                    bool opposizione = B(d, "opposizione");

                    // The number is 1 to 20 letters, digits or a few separators. It is checked
                    // first because the later messages quote it.
                    if (!Regex.IsMatch(num, @"^[A-Za-z0-9_./\\-]{1,20}$")) return Errore($"Fattura {progr}: numero non valido");
                    // Only the yyyy-MM-dd shape is checked, not that the date exists. The fixed,
                    // zero-padded width is what lets the ordinal comparison below order the two
                    // dates correctly.
                    if (!Regex.IsMatch(emiss, @"^\d{4}-\d{2}-\d{2}$") || !Regex.IsMatch(pag, @"^\d{4}-\d{2}-\d{2}$"))
                        return Errore($"Fattura {num}: date non valide");
                    // Needs a dot decimal with exactly two decimals and at most five integer
                    // digits: 85.00 and 99999.99 pass, while 85, 85.5 and 100000.00 are refused.
                    if (!Regex.IsMatch(importo, @"^\d{1,5}\.\d{2}$")) return Errore($"Fattura {num}: importo non valido");
                    // With opposizione the citizen code may be empty or malformed, because
                    // cfCittadino is then left out.
                    if (!opposizione && !Regex.IsMatch(cf, "^[A-Z0-9]{16}$"))
                        return Errore($"Fattura {num}: codice fiscale del paziente non valido");
                    // Only these expense type codes are accepted, and the match is case-sensitive.
                    string[] tipi = ["SP", "SR", "SV", "AD", "IC", "AA", "AS", "CT", "PI", "TK"];
                    if (!tipi.Contains(tipoSpesa)) return Errore($"Fattura {num}: tipo spesa non valido");

                    // Each invoice becomes one documentoSpesa, identified by the studio VAT
                    // number, the issue date, a fixed dispositivo 1 and the invoice number.
                    var fatt = new XElement("documentoSpesa",
                        new XElement("idSpesa",
                            new XElement("pIva", studioPiva),
                            new XElement("dataEmissione", emiss),
                            new XElement("numDocumentoFiscale", new XElement("dispositivo", "1"), new XElement("numDocumento", num))),
                        new XElement("dataPagamento", pag));
                    // pagamento anticipato: data di pagamento precedente all'emissione
                    if (string.CompareOrdinal(pag, emiss) < 0)
                        fatt.Add(new XElement("flagPagamentoAnticipato", "1"));
                    fatt.Add(new XElement("flagOperazione", op));
                    if (!opposizione) fatt.Add(new XElement("cfCittadino", Cifra(cf)));
                    fatt.Add(new XElement("pagamentoTracciato", B(d, "tracciato") ? "SI" : "NO"),
                             new XElement("tipoDocumento", "F"),
                             new XElement("flagOpposizione", opposizione ? "1" : "0"));
                    var voce = new XElement("voceSpesa", new XElement("tipoSpesa", tipoSpesa), new XElement("importo", importo));
                    // IVA: aliquota oppure natura dell'esenzione, mai entrambe
                    string aliq = S(d, "aliquotaIVA"), nat = S(d, "naturaIVA");
                    // When both are given, only aliquotaIVA is written. When neither is given, the
                    // voce carries only the type and the amount.
                    if (aliq != "") voce.Add(new XElement("aliquotaIVA", aliq));
                    else if (nat != "") voce.Add(new XElement("naturaIVA", nat));
                    fatt.Add(voce);
                    prec.Add(fatt);
                }

                using var ms = new MemoryStream();
                var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null), prec);
                // The writer is disposed before ToArray, so its buffered output is flushed into
                // ms. UTF8Encoding(false) keeps a byte-order mark out of the file.
                using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                    doc.Save(w);
                byte[] xml = ms.ToArray();
                // Named from local time to the second, so two sends in the same second get the
                // same file name.
                string nomeFile = "spese_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                byte[] zip; using (var z = new MemoryStream())
                {
                    // leaveOpen true keeps z usable after the archive is disposed. The archive
                    // must be disposed first so that it writes its closing directory before the
                    // bytes are copied.
                    using (var a = new System.IO.Compression.ZipArchive(z, System.IO.Compression.ZipArchiveMode.Create, true))
                    using (var es = a.CreateEntry(nomeFile + ".xml").Open()) es.Write(xml);
                    zip = z.ToArray();
                }
                // The 5 MB limit (5,242,880 bytes) applies to the compressed archive, so it can
                // only be checked after zipping.
                if (zip.Length > 5 * 1024 * 1024) return Errore("File oltre 5 MB: invia le fatture in più volte");

                // The same optional codes are repeated for the envelope. They are escaped here
                // because the envelope is built as a string rather than through XElement.
                string regioneAsl = codProp3.Length == 3 && codProp3[0] != ""   // vuoto: proprio studio
                    ? $"<codiceRegione>{SecurityElement.Escape(codProp3[0])}</codiceRegione><codiceAsl>{SecurityElement.Escape(codProp3[1])}</codiceAsl><codiceSSA>{SecurityElement.Escape(codProp3[2])}</codiceSSA>" : "";
                // The zip travels inline as base64 in documento. Each Cifra call pads with fresh
                // random bytes, so the two encryptions of the studio code differ.
                string soap = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ejb=\"http://ejb.invioTelematicoSS730p.sanita.finanze.it/\"><soapenv:Header/><soapenv:Body><ejb:inviaFileMtom><nomeFileAllegato>" + nomeFile + ".zip</nomeFileAllegato>"
                    + "<pincodeInvianteCifrato>" + Cifra(pincode) + "</pincodeInvianteCifrato>"
                    + "<datiProprietario>" + regioneAsl + "<cfProprietario>" + Cifra(studioCf) + "</cfProprietario></datiProprietario>"
                    + "<documento>" + Convert.ToBase64String(zip) + "</documento></ejb:inviaFileMtom></soapenv:Body></soapenv:Envelope>";

                using var http = new HttpRequestMessage(HttpMethod.Post, EndpointTs[amb]) { Content = new StringContent(soap, Encoding.UTF8, "text/xml") };
                // The Sistema TS login is sent as HTTP Basic, the base64 of username:password.
                http.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
                // Sends an empty quoted SOAPAction; TryAddWithoutValidation passes the quoted
                // value through unchanged.
                http.Headers.TryAddWithoutValidation("SOAPAction", "\"\"");
                // A non-success status does not throw, so the body is read and inspected either
                // way.
                using var resp = await Http.SendAsync(http);
                string body = await resp.Content.ReadAsStringAsync();

                // Takes the first element named t, with or without a namespace prefix, so
                // <ns2:codiceEsito>000</ns2:codiceEsito> gives 000. The text is entity-decoded,
                // and a missing tag gives an empty string.
                string Tag(string t)
                {
                    var m = Regex.Match(body, $"<(?:\\w+:)?{t}>([^<]*)</(?:\\w+:)?{t}>");
                    return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : "";
                }

                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    return Errore("Username o password del Sistema TS errati (o scaduti).");
                string esito = Tag("codiceEsito");
                // A reply with no codiceEsito is a fault or an unknown answer. Trim drops the
                // trailing space when there is no faultstring either.
                if (esito == "")
                    return Errore($"Risposta inattesa dal Sistema TS (HTTP {(int)resp.StatusCode}) {Tag("faultstring")}".Trim());
                // Only esito 000 counts as success. Any other code returns the server's fields
                // plus a motivo built from the code and its description.
                return Results.Json(new
                {
                    ok = (esito == "000"), ambiente = amb, codiceEsito = esito, descrizioneEsito = Tag("descrizioneEsito"),
                    protocollo = Tag("protocollo"), dataAccoglienza = Tag("dataAccoglienza"), idErrore = Tag("idErrore"),
                    motivo = esito == "000" ? null : "Esito " + esito + ": " + Tag("descrizioneEsito")
                });
            }
            catch (Exception ex) { return Errore(ex.Message); }
        }

        /// <summary>
        /// Connects and logs in first, then either stops after the login check or validates the
        /// recipient, the file name and the file before sending. The using declaration disposes the
        /// SmtpClient on every exit, including early refusals.
        /// </summary>
        public static async Task<IResult> Sdi(HttpRequest req)
        {
            try
            {
                using var body = await JsonDocument.ParseAsync(req.Body);
                var root = body.RootElement;
                var pec = root.TryGetProperty("pec", out var v) ? v : default;
                string host = S(pec, "host"), user = S(pec, "user"), pass = S(pec, "pass");
                // The port falls back to 465 when it is missing or not an integer.
                int port = int.TryParse(S(pec, "port"), out var p) ? p : 465;
                // Only secure=tls chooses STARTTLS; every other value, empty included, uses TLS
                // from the start of the connection.
                SecureSocketOptions opt = S(pec, "secure") == "tls" ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect;
                if (host == "" || user == "" || pass == "") return Errore("Parametri PEC incompleti: server, porta, email e password.");

                using var smtp = new SmtpClient();
                await smtp.ConnectAsync(host, port, opt);
                // Only a failed login gets its own message; connection errors and other failures
                // reach the outer catch.
                try { await smtp.AuthenticateAsync(user, pass); }
                catch (AuthenticationException) { return Errore("Email o password della PEC errate"); }
                if (S(root, "op") == "test")   // verifica credenziali, come il test del Sistema TS
                {
                    await smtp.DisconnectAsync(true);
                    return Results.Json(new { ok = true, messaggio = "Accesso alla PEC riuscito" });
                }

                // The address is trimmed and lowercased before the check, so mixed case or
                // surrounding spaces are accepted. Only SDI intake mailboxes with two digits pass.
                string to = S(root, "to").Trim().ToLowerInvariant();
                if (!Regex.IsMatch(to, @"^sdi\d{2}@pec\.fatturapa\.it$")) return Errore("Destinatario non ammesso: solo indirizzi sdiNN@pec.fatturapa.it");
                string fileName = S(root, "fileName");
                // The name must be IT, then 11 to 16 uppercase letters or digits, an underscore, 1
                // to 5 letters or digits, and .xml or .xml.p7m. IT12345678901_00001.xml passes; a
                // lowercase country prefix does not.
                if (!Regex.IsMatch(fileName, @"^IT[A-Z0-9]{11,16}_[A-Za-z0-9]{1,5}\.xml(\.p7m)?$")) return Errore("Nome del file fattura non valido");
                // Invalid base64 throws into the outer catch.
                byte[] file = Convert.FromBase64String(S(root, "fileB64"));
                if (file.Length == 0 || file.Length > 5 * 1024 * 1024) return Errore("File fattura mancante o oltre 5 MB");

                var msg = new MimeMessage();
                // The login user must also parse as a mailbox address, since it becomes the
                // sender.
                msg.From.Add(MailboxAddress.Parse(user));
                msg.To.Add(MailboxAddress.Parse(to));
                msg.Subject = S(root, "subject") is { Length: > 0 } sb ? sb : "Invio fattura " + fileName;
                var builder = new BodyBuilder { TextBody = "Invio della fattura elettronica " + fileName + " al Sistema di Interscambio." };
                // A .p7m name is sent as pkcs7-mime, and anything else as XML.
                builder.Attachments.Add(fileName, file, fileName.EndsWith(".p7m") ? new ContentType("application", "pkcs7-mime") : new ContentType("application", "xml"));
                msg.Body = builder.ToMessageBody();
                // SendAsync returns the server's final reply text, which is handed back as
                // risposta.
                string risposta = await smtp.SendAsync(msg);
                await smtp.DisconnectAsync(true);
                return Results.Json(new { ok = true, idMessaggio = msg.MessageId, risposta });
            }
            catch (Exception ex) { return Errore(ex.Message); }
        }
    }
}
