/*
 * Tests the certificate listing and the signing endpoint against certificates that Archivio places
 * in the current user's personal store. Archivio creates RSA certificates with a chosen validity,
 * key usage, serial and private key, and removes them when disposed. Signatures returned by /firma
 * are decoded as CMS, and their content, SHA-256 digest, signing time and signing-certificate
 * attribute are checked field by field. A last test pins the exact error texts.
 */
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Xunit;

namespace RaltaVik.Tests;

/// <summary>Certificates put into CurrentUser\My for one test and taken out again.</summary>
sealed class Archivio : IDisposable
{
    /// <summary>
    /// Opened read-write in the constructor and closed in Dispose. messi remembers exactly what
    /// this instance added, so only those certificates are removed.
    /// </summary>
    readonly X509Store store = new(StoreName.My, StoreLocation.CurrentUser);
    readonly List<X509Certificate2> messi = new();

    public Archivio() => store.Open(OpenFlags.ReadWrite);

    /// <summary>
    /// The defaults give a certificate valid from a day ago for a year, with no key usage
    /// extension, an 8-byte random serial and its private key.
    /// </summary>
    public X509Certificate2 Metti(string nome, int giorniDa = -1, int giorniA = 365, X509KeyUsageFlags? uso = null,
        byte[]? seriale = null, bool chiave = true)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + nome, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (uso != null) req.CertificateExtensions.Add(new X509KeyUsageExtension(uso.Value, true));
        // The issuer name differs from the subject, yet the certificate is signed with its own
        // key.
        var c = req.Create(new X500DistinguishedName("CN=Autorità di prova"),
            X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1),
            DateTimeOffset.Now.AddDays(giorniDa), DateTimeOffset.Now.AddDays(giorniA),
            seriale ?? RandomNumberGenerator.GetBytes(8));
        // Without chiave only the public certificate is stored, and the listing must leave it out.
        var messo = chiave ? c.CopyWithPrivateKey(rsa) : c;
        store.Add(messo);
        messi.Add(messo);
        return messo;
    }

    public void Dispose()
    {
        foreach (var c in messi) store.Remove(c);
        store.Dispose();
    }
}

/// <summary>
/// Avviato starts one program shared by every test in this class and shuts it down after the last
/// one.
/// </summary>
public class FirmaTests : IClassFixture<Avviato>
{
    /// <summary>
    /// Posts from the program's own origin, with the thumbprint as id and the document as base64.
    /// </summary>
    static JsonElement Firma(string id, string dati) => Programma.Post("/firma", new { id, nomeFile = "doc.pdf", dati });

    [Fact]
    public void ElencaICertificatiConChiave()
    {
        using var archivio = new Archivio();
        // Creates three certificates: one with non-repudiation usage, one with no key usage
        // extension and one without a private key.
        var conUso = archivio.Metti("Mario Rossi", uso: X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature);
        var senzaUso = archivio.Metti("Anna Bianchi");
        var senzaChiave = archivio.Metti("Senza Chiave", chiave: false);

        var risposta = JsonDocument.Parse(Programma.Http.GetStringAsync("/certificati").Result).RootElement;
        Assert.True(risposta.GetProperty("ok").GetBoolean());
        var elenco = risposta.GetProperty("certificati").EnumerateArray()
            .ToDictionary(c => c.GetProperty("thumbprint").GetString()!);
        var c = elenco[conUso.Thumbprint];
        Assert.Equal("Mario Rossi", c.GetProperty("soggetto").GetString());
        Assert.Equal("Autorità di prova", c.GetProperty("emittente").GetString());
        Assert.Equal(conUso.NotBefore.ToString("yyyy-MM-dd"), c.GetProperty("da").GetString());
        Assert.Equal(conUso.NotAfter.ToString("yyyy-MM-dd"), c.GetProperty("a").GetString());
        // Dates are compared as yyyy-MM-dd, and the algorithm name follows from the SHA-256 RSA
        // request in Metti.
        Assert.Equal("sha256RSA", c.GetProperty("algoritmo").GetString());
        Assert.Equal("Dispositivo non riconosciuto", c.GetProperty("provider").GetString());
        Assert.True(c.GetProperty("attenzione").GetBoolean());
        Assert.True(c.GetProperty("nonRipudio").GetBoolean());
        Assert.False(elenco[senzaUso.Thumbprint].GetProperty("nonRipudio").GetBoolean());
        Assert.False(elenco.ContainsKey(senzaChiave.Thumbprint));
    }

    [Fact]
    public void FirmaDueDocumenti()
    {
        using var archivio = new Archivio();
        // A serial number whose top bit is set must stay positive in ESSCertIDv2.
        var cert = archivio.Metti("Mario Rossi", seriale: [0x80, 0x01, 0x02, 0x03]);
        // Signs a short text and a 70000-byte random document, and checks both the same way.
        foreach (byte[] documento in new[] { Encoding.UTF8.GetBytes("Fattura 1/2026"), RandomNumberGenerator.GetBytes(70000) })
        {
            var r = Firma(cert.Thumbprint, Convert.ToBase64String(documento));
            Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
            Assert.Equal("Mario Rossi", r.GetProperty("soggetto").GetString());

            var cms = new SignedCms();
            cms.Decode(Convert.FromBase64String(r.GetProperty("firma").GetString()!));
            // The signature is attached: the signed content is the document itself.
            Assert.Equal(documento, cms.ContentInfo.Content);
            var firmatario = cms.SignerInfos[0];
            // With verifySignatureOnly true, the signature is checked against the given
            // certificate without building a chain.
            firmatario.CheckSignature(new X509Certificate2Collection(cert), true);
            // The digest algorithm must be SHA-256, and a signing time attribute must be present.
            Assert.Equal("2.16.840.1.101.3.4.2.1", firmatario.DigestAlgorithm.Value);
            var attributi = firmatario.SignedAttributes.Cast<CryptographicAttributeObject>().ToDictionary(a => a.Oid.Value!);
            Assert.True(attributi.ContainsKey("1.2.840.113549.1.9.5"));

            // Walks into SigningCertificateV2, then its list of certificate ids, then the first
            // ESSCertIDv2. Reading the hash straight away means no hashAlgorithm field may be
            // present, which leaves the SHA-256 default.
            var esscert = new AsnReader(attributi["1.2.840.113549.1.9.16.2.47"].Values[0].RawData, AsnEncodingRules.DER)
                .ReadSequence().ReadSequence().ReadSequence();
            Assert.Equal(SHA256.HashData(cert.RawData), esscert.ReadOctetString());
            var emittenteSeriale = esscert.ReadSequence();
            // The issuer appears as GeneralNames holding one explicitly tagged [4] directory name,
            // whose encoding must equal the certificate's issuer bytes.
            var nome = emittenteSeriale.ReadSequence().ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true));
            Assert.Equal(cert.IssuerName.RawData, nome.ReadEncodedValue().ToArray());
            // Serial 80 01 02 03 read unsigned is 2147549699. DER integers are signed, so the
            // attribute must carry a leading zero byte for ReadInteger to give this positive value
            // rather than a negative one.
            Assert.Equal(new BigInteger(cert.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true), emittenteSeriale.ReadInteger());
        }
    }

    [Fact]
    public void ErroriDellaFirma()
    {
        using var archivio = new Archivio();
        var scaduto = archivio.Metti("Scaduto", giorniDa: -30, giorniA: -2);
        var futuro = archivio.Metti("Futuro", giorniDa: 2, giorniA: 30);
        var valido = archivio.Metti("Valido");
        string doc = Convert.ToBase64String("doc"u8.ToArray());

        string Errore(JsonElement r) { Assert.False(r.GetProperty("ok").GetBoolean()); return r.GetProperty("errore").GetString()!; }
        // Uses a thumbprint that matches no certificate.
        Assert.Equal("Certificato non trovato: il dispositivo è inserito?", Errore(Firma("00FF", doc)));
        // The expiry message gives the end date as dd/MM/yyyy; a certificate that starts in two
        // days is refused with its own message.
        Assert.Equal("Il certificato è scaduto il " + scaduto.NotAfter.ToString("dd/MM/yyyy"), Errore(Firma(scaduto.Thumbprint, doc)));
        Assert.Equal("Il certificato non è ancora valido", Errore(Firma(futuro.Thumbprint, doc)));
        Assert.Equal("Documento vuoto o oltre 5 MB", Errore(Firma(valido.Thumbprint, "")));
        // An empty document and one of 5 MB plus one byte (5,242,881) get the same message.
        Assert.Equal("Documento vuoto o oltre 5 MB", Errore(Firma(valido.Thumbprint, Convert.ToBase64String(new byte[5 * 1024 * 1024 + 1]))));
        // A missing id or a missing dati gives the same message.
        Assert.Equal("Richiesta incompleta", Errore(Programma.Post("/firma", new { dati = doc })));
        Assert.Equal("Richiesta incompleta", Errore(Programma.Post("/firma", new { id = valido.Thumbprint })));
        // Undecodable base64 gives an error whose text mentions Base.
        Assert.Contains("Base", Errore(Firma(valido.Thumbprint, "non è base64!")));
    }
}
