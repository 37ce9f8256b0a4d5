// Stand-in: Mono 6.8 throws PlatformNotSupportedException from every CertificateRequest constructor, so under Mono the client cannot make its CA; this net10.0 program runs the client's own CachingProxyCertificate.GetOrCreateRootCertificate() to make proxy-ca.pfx/proxy-ca.cer in the same user data folder before a Mono start.
namespace LegendOnlineClient
{
    internal static class ProxyCaProgram
    {
        private static void Main()
        {
            System.Console.WriteLine(CachingProxyCertificate.GetOrCreateRootCertificate().Thumbprint);
        }
    }
}
