/*
 * Lists the current user's certificates that have a private key and produces CMS signatures with
 * the content embedded. Certificati reads the personal store, asks crypt32 through Provider which
 * key provider holds each key, and returns records whose thumbprint callers pass back to Esegui.
 * Esegui looks that certificate up again, checks its validity dates and signs with SHA-256. It
 * adds a signing time and an ESS signing-certificate-v2 attribute, which SigningCertificateV2
 * writes as raw DER.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace RaltaVik
{
    public static class Firma
    {
        // Certificati in archivio personale che hanno la chiave privata.
        public static List<object> Certificati()
        {
            // OpenExistingOnly without a write flag: a store that does not exist raises an error
            // rather than being created.
            using var archivio = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            archivio.Open(OpenFlags.OpenExistingOnly);
            var lista = new List<object>();
            foreach (var c in archivio.Certificates)
            {
                if (!c.HasPrivateKey) continue;
                var uso = c.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
                // A certificate with no key-usage extension reports nonRipudio as false.
                bool nonRip = uso != null && uso.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation);
                string provider = Provider(c);
                // attenzione is false only when the provider name contains Microsoft and does not
                // contain Smart Card, so the fallback text from Provider always sets it to true.
                bool sw = provider.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
                       && !provider.Contains("Smart Card", StringComparison.OrdinalIgnoreCase);
                // These property names become the JSON keys returned by /certificati.
                lista.Add(new
                {
                    thumbprint = c.Thumbprint,
                    soggetto = c.GetNameInfo(X509NameType.SimpleName, false),
                    emittente = c.GetNameInfo(X509NameType.SimpleName, true),
                    da = c.NotBefore.ToString("yyyy-MM-dd"),
                    a = c.NotAfter.ToString("yyyy-MM-dd"),
                    algoritmo = c.SignatureAlgorithm.FriendlyName ?? c.SignatureAlgorithm.Value,
                    provider,
                    attenzione = !sw,
                    nonRipudio = nonRip
                });
            }
            return lista;
        }

        // Chiede a CAPI2 quale provider (CSP/KSP) tiene la chiave privata del certificato.
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertGetCertificateContextProperty(
            nint pCertContext, uint dwPropId, nint pvData, ref uint pcbData);

        /// <summary>
        /// Mirrors the native structure field by field, with strings read from UTF-16 pointers, so
        /// PtrToStructure depends on this exact order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CRYPT_KEY_PROV_INFO
        {
            public string pwszContainerName;
            public string pwszProvName;
            public uint dwProvType, dwFlags, cProvParam;
            public nint rgProvParam;
            public uint dwKeySpec;
        }

        /// <summary>
        /// Uses the two-call pattern: the first call, with a null buffer, only writes the required
        /// size into n; the second fills a buffer of that size. A failure, a zero size or a blank
        /// name all give the same fallback text.
        /// </summary>
        private static string Provider(X509Certificate2 c)
        {
            const uint CERT_KEY_PROV_INFO_PROP_ID = 2;
            uint n = 0;
            if (!CertGetCertificateContextProperty(c.Handle, CERT_KEY_PROV_INFO_PROP_ID, nint.Zero, ref n) || n == 0)
                return "Dispositivo non riconosciuto";
            nint p = Marshal.AllocHGlobal((int)n);
            try
            {
                if (!CertGetCertificateContextProperty(c.Handle, CERT_KEY_PROV_INFO_PROP_ID, p, ref n))
                    return "Dispositivo non riconosciuto";
                // The finally frees the buffer only after the structure has been read, and it also
                // runs on the early return above.
                var info = Marshal.PtrToStructure<CRYPT_KEY_PROV_INFO>(p);
                return string.IsNullOrWhiteSpace(info.pwszProvName) ? "Dispositivo non riconosciuto" : info.pwszProvName;
            }
            finally { Marshal.FreeHGlobal(p); }
        }

        // CMS con contenuto incluso: SHA-256, certificato incluso,
        // e attributo id-aa-signingCertificateV2 con l'impronta ESSCertIDv2.
        public static (byte[] firma, string soggetto) Esegui(string thumbprint, byte[] dati)
        {
            using var archivio = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            archivio.Open(OpenFlags.OpenExistingOnly);
            // validOnly is false, so expired certificates are still found and the date checks
            // below can report them.
            var trovati = archivio.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            if (trovati.Count == 0) throw new InvalidOperationException("Certificato non trovato: il dispositivo è inserito?");
            var cert = trovati[0];
            if (DateTime.Now > cert.NotAfter) throw new InvalidOperationException("Il certificato è scaduto il " + cert.NotAfter.ToString("dd/MM/yyyy"));
            if (DateTime.Now < cert.NotBefore) throw new InvalidOperationException("Il certificato non è ancora valido");

            // detached: false embeds the data, so the output carries both the document and the
            // signature.
            var cms = new SignedCms(new ContentInfo(dati), detached: false);
            var firmatario = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
            {
                DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
                IncludeOption = X509IncludeOption.EndCertOnly
            };
            firmatario.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
            firmatario.SignedAttributes.Add(new AsnEncodedData(
                new Oid("1.2.840.113549.1.9.16.2.47"),   // id-aa-signingCertificateV2
                SigningCertificateV2(cert)));
            // silent is false, so the key provider may show its own PIN prompt; a wrong PIN or a
            // cancel surfaces as an exception.
            cms.ComputeSignature(firmatario, false);
            return (cms.Encode(), cert.GetNameInfo(X509NameType.SimpleName, false));
        }

        // SigningCertificateV2 ::= SEQUENCE { certs SEQUENCE OF ESSCertIDv2 }
        // ESSCertIDv2: hash [AlgorithmIdentifier SHA-256 omesso] + emittente e seriale
        private static byte[] SigningCertificateV2(X509Certificate2 cert)
        {
            // Each using opens a SEQUENCE that closes when its block ends: SigningCertificateV2,
            // then the certs list, then one ESSCertIDv2.
            var w = new System.Formats.Asn1.AsnWriter(System.Formats.Asn1.AsnEncodingRules.DER);
            using (w.PushSequence())
            using (w.PushSequence())
            using (w.PushSequence())
            {
                // Hashes the whole DER certificate; the hash algorithm field is omitted because
                // SHA-256 is its DER default.
                w.WriteOctetString(SHA256.HashData(cert.RawData));
                using (w.PushSequence())
                {
                    // GeneralNames holding one directoryName, explicit tag [4], which wraps the
                    // issuer Name copied as ready-encoded DER.
                    using (w.PushSequence())
                    using (w.PushSequence(new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 4, true)))
                        w.WriteEncodedValue(cert.IssuerName.RawData);
                    // GetSerialNumber returns the least significant byte first, hence isBigEndian
                    // false; isUnsigned keeps a serial whose top bit is set positive.
                    w.WriteInteger(new System.Numerics.BigInteger(cert.GetSerialNumber(), isUnsigned: true, isBigEndian: false));
                }
            }
            return w.Encode();
        }
    }
}
