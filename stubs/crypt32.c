/* Stand-in for Windows' crypt32.dll on Linux, built by src/RaltaVik.csproj as crypt32.dll.so (a
   name that .NET probes for "crypt32.dll"). Only CertGetCertificateContextProperty, which
   Firma.Provider calls: no key provider exists here, so no certificate carries the
   CERT_KEY_PROV_INFO property, and the call answers FALSE. */
int CertGetCertificateContextProperty(void *context, unsigned int propId, void *data, unsigned int *size)
{
    (void)context; (void)propId; (void)data;
    *size = 0;
    return 0;
}
