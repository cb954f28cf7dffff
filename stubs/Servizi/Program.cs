// Stand-in for the outside services that RaltaVik talks to and that can't be had here: the Sistema TS
// web service, reached unchanged through an HTTP proxy for its two fixed hosts, and the PEC provider's
// SMTP server for localhost (TLS from the start on port 4465, STARTTLS on 4587).
//   dotnet Servizi.dll <folder> <TS username> <TS password> <TS pincode> <PEC mailbox> <PEC password>
// It writes into <folder> the certificate of its test authority (ca.pem), its SanitelCF certificate
// (SanitelCF.cer) and each file and message it accepts. Start RaltaVik with
// HTTPS_PROXY=http://127.0.0.1:3128 and SSL_CERT_FILE=<folder>/ca.pem.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using SmtpServer;

string cartella = Directory.CreateDirectory(args[0]).FullName;
string utenteTs = args[1], passwordTs = args[2], pincodeTs = args[3];
const string IndirizzoCrl = "http://127.0.0.1:3180/ca.crl";
string[] hostTs = ["invioSS730pTest.sanita.finanze.it", "invioSS730p.sanita.finanze.it"];
var oggi = DateTimeOffset.UtcNow;

// The test authority: a new name at every start, so that no client takes a CRL it kept from an
// earlier run for this authority's.
var chiaveCa = RSA.Create(2048);
var richiestaCa = new CertificateRequest($"CN=Servizi CA {oggi:yyyyMMddHHmmssfff}", chiaveCa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
richiestaCa.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
richiestaCa.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
richiestaCa.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(richiestaCa.PublicKey, false));
var ca = richiestaCa.CreateSelfSigned(oggi.AddDays(-1), oggi.AddYears(1));
File.WriteAllText(Path.Combine(cartella, "ca.pem"), ca.ExportCertificatePem());
byte[] crl = new CertificateRevocationListBuilder().Build(ca, 1, oggi.AddDays(30), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

// A server certificate for these host names, signed by the authority and naming its CRL.
X509Certificate2 CertificatoServer(params string[] nomi)
{
    var chiave = RSA.Create(2048);
    var richiesta = new CertificateRequest("CN=" + nomi[0], chiave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    foreach (var n in nomi) san.AddDnsName(n);
    richiesta.CertificateExtensions.Add(san.Build());
    richiesta.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    richiesta.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
    richiesta.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([IndirizzoCrl]));
    return richiesta.Create(ca, oggi.AddDays(-1), oggi.AddYears(1), RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(chiave);
}

// The SanitelCF key pair: callers encrypt the pincode and the fiscal codes with its certificate.
var sanitel = RSA.Create(2048);
File.WriteAllBytes(Path.Combine(cartella, "SanitelCF.cer"), new CertificateRequest("CN=SanitelCF", sanitel,
    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(oggi.AddDays(-1), oggi.AddYears(1)).RawData);
string Decifra(string s) => Encoding.UTF8.GetString(sanitel.Decrypt(Convert.FromBase64String(s), RSAEncryptionPadding.Pkcs1));

var costruttore = WebApplication.CreateSlimBuilder();
costruttore.Logging.ClearProviders();
var certificatoTs = CertificatoServer(hostTs);
costruttore.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, 3180);
    k.Listen(IPAddress.Loopback, 3443, l => l.UseHttps(certificatoTs));
});
var app = costruttore.Build();
app.MapGet("/ca.crl", () => Results.Bytes(crl, "application/pkix-crl"));

int invii = 0;
app.MapPost("/InvioTelematicoSS730pMtomWeb/InvioTelematicoSS730pMtomPort", async (HttpRequest req) =>
{
    if (req.Headers.Authorization != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(utenteTs + ":" + passwordTs)))
        return Results.StatusCode(401);
    string esito, descrizione, protocollo = "", accoglienza = "";
    try
    {
        var busta = await XDocument.LoadAsync(req.Body, LoadOptions.None, default);
        string Campo(string nome) => busta.Descendants().FirstOrDefault(e => e.Name.LocalName == nome)?.Value ?? "";
        if (Decifra(Campo("pincodeInvianteCifrato")) != pincodeTs)
            (esito, descrizione) = ("002", "Pincode dell'inviante errato");
        else
        {
            using var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(Campo("documento"))));
            var xml = XDocument.Load(zip.Entries[0].Open());
            foreach (var e in xml.Descendants().Where(e => e.Name.LocalName is "cfProprietario" or "cfCittadino"))
                e.Value = Decifra(e.Value);
            protocollo = $"{oggi:yyMMddHHmmss}{Interlocked.Increment(ref invii):D5}";
            accoglienza = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
            xml.Save(Path.Combine(cartella, protocollo + ".xml"));
            (esito, descrizione) = ("000", $"File {Campo("nomeFileAllegato")} accolto da {req.Host.Host}: " +
                $"{xml.Descendants("documentoSpesa").Count()} documenti di spesa");
        }
    }
    catch (Exception e) when (e is FormatException or InvalidDataException or XmlException or CryptographicException or ArgumentException)
    {
        (esito, descrizione) = ("003", "File non leggibile: " + e.Message);
    }
    XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
    var risposta = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap),
        new XElement(soap + "Body", new XElement("inviaFileMtomResponse", new XElement("return",
            new XElement("codiceEsito", esito), new XElement("descrizioneEsito", descrizione),
            new XElement("protocollo", protocollo), new XElement("dataAccoglienza", accoglienza),
            new XElement("idErrore", esito == "000" ? "" : esito)))));
    return Results.Content(risposta.ToString(SaveOptions.DisableFormatting), "text/xml");
});
await app.StartAsync();

// The HTTP proxy: CONNECT to a Sistema TS host is tunnelled to the HTTPS listener above.
var proxy = new TcpListener(IPAddress.Loopback, 3128);
proxy.Start();
_ = Task.Run(async () =>
{
    while (true) _ = Tunnel(await proxy.AcceptTcpClientAsync());
});

async Task Tunnel(TcpClient cliente)
{
    using (cliente)
    {
        var flusso = cliente.GetStream();
        var testa = new StringBuilder();
        for (int b; !testa.ToString().EndsWith("\r\n\r\n");)
        {
            if ((b = flusso.ReadByte()) < 0) return;
            testa.Append((char)b);
        }
        string[] riga = testa.ToString().Split(' ');
        if (riga[0] != "CONNECT" || !hostTs.Any(h => riga[1].Equals(h + ":443", StringComparison.OrdinalIgnoreCase)))
        {
            await flusso.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
            return;
        }
        using var server = new TcpClient();
        await server.ConnectAsync(IPAddress.Loopback, 3443);
        await flusso.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
        var altro = server.GetStream();
        await Task.WhenAny(flusso.CopyToAsync(altro), altro.CopyToAsync(flusso));
    }
}

// The PEC mail server: authentication only over TLS, and only for the mailbox given.
var certificatoPec = CertificatoServer("localhost");
var casellaPec = new CasellaPec(cartella, args[4], args[5]);
var serviziPec = new SmtpServer.ComponentModel.ServiceProvider();
serviziPec.Add((SmtpServer.Storage.IMessageStore)casellaPec);
serviziPec.Add((SmtpServer.Authentication.IUserAuthenticator)casellaPec);
var opzioniPec = new SmtpServerOptionsBuilder().ServerName("localhost");
foreach (var (porta, tls) in new[] { (4465, true), (4587, false) })
    opzioniPec.Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, porta)).IsSecure(tls).Certificate(certificatoPec)
        .AuthenticationRequired(true).AllowUnsecureAuthentication(false));
_ = new SmtpServer.SmtpServer(opzioniPec.Build(), serviziPec).StartAsync(CancellationToken.None);

Console.WriteLine("Servizi pronti in " + cartella);
await app.WaitForShutdownAsync();
