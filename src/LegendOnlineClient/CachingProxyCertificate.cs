/*
 * Keeps a self-signed RSA certificate authority in the user data folder and issues per-host TLS
 * server certificates signed by it. GetOrCreateRootCertificate is the single path to the CA, and
 * every other method goes through it. It loads the saved PFX if that file carries a name
 * constraints extension. Otherwise it drops the old CA from the current user's Root store, creates
 * a new one and writes both the PFX and the public CER. The CER is what the certutil install adds,
 * and IsRootCertificateTrusted looks it up by thumbprint. Leaf certificates are built on first
 * request per host and cached until discarded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace LegendOnlineClient
{
    internal static class CachingProxyCertificate
    {
        /// <summary>
        /// The PFX holds the private key and is written without a password; the CER holds only the
        /// public certificate used for installing into the trust store.
        /// </summary>
        private static readonly string RootCertPfxPath = Path.Combine(AppPaths.UserDataDir, "proxy-ca.pfx");
        public static readonly string RootCertCerPath = Path.Combine(AppPaths.UserDataDir, "proxy-ca.cer");

        /// <summary>
        /// Shared by all callers once loaded or created, and assigned only while holding InitLock.
        /// </summary>
        private static X509Certificate2 rootCertificate;
        private static readonly object InitLock = new object();
        /// <summary>
        /// Keys compare ignoring case, so "Host.Example" and "host.example" share one leaf
        /// certificate.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<X509Certificate2>> LeafCertificates =
            new ConcurrentDictionary<string, Lazy<X509Certificate2>>(StringComparer.OrdinalIgnoreCase);

        public static X509Certificate2 GetOrCreateRootCertificate()
        {
            // Unlocked fast path; the second check inside the lock stops two threads from both
            // generating a root and overwriting each other's files.
            if (rootCertificate != null)
                return rootCertificate;
            lock (InitLock)
            {
                if (rootCertificate != null)
                    return rootCertificate;
                if (File.Exists(RootCertPfxPath))
                {
                    var fromDisk = new X509Certificate2(RootCertPfxPath, (string)null,
                        X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
                    // Only the presence of the extension is checked, not which domains it permits.
                    if (HasNameConstraints(fromDisk))
                    {
                        rootCertificate = fromDisk;
                        return rootCertificate;
                    }

                    // Older CA without name constraints: take it out of the trust store and rotate it.
                    RemoveFromTrustStoreBestEffort(fromDisk.Thumbprint);
                    fromDisk.Dispose();
                }
                // Reached when no PFX exists or the stored one lacked constraints; the new files
                // overwrite the old ones, so the thumbprint changes and IsRootCertificateTrusted
                // reports false until it is installed again.
                rootCertificate = CreateRootCertificate();
                File.WriteAllBytes(RootCertPfxPath, rootCertificate.Export(X509ContentType.Pfx));
                File.WriteAllBytes(RootCertCerPath, rootCertificate.Export(X509ContentType.Cert));
                return rootCertificate;
            }
        }

        private static bool HasNameConstraints(X509Certificate2 certificate)
        {
            foreach (X509Extension extension in certificate.Extensions)
            {
                if (extension.Oid?.Value == "2.5.29.30")
                    return true;
            }
            return false;
        }

        // Removal from the current user's Root store only. Failures are ignored.
        private static void RemoveFromTrustStoreBestEffort(string thumbprint)
        {
            try
            {
                using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    var toRemove = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                    foreach (var cert in toRemove)
                        store.Remove(cert);
                }
            }
            catch (CryptographicException) { }
        }

        private static X509Certificate2 CreateRootCertificate()
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest(
                    "CN=Launcher Legend Online BR - Cache Local",
                    rsa,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);

                // Marks the certificate as a CA with no path length limit, which leaf signing in
                // CreateLeafCertificate needs.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
                    certificateAuthority: true,
                    hasPathLengthConstraint: false,
                    pathLengthConstraint: 0,
                    critical: true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.KeyCertSign
                        | X509KeyUsageFlags.CrlSign
                        | X509KeyUsageFlags.DigitalSignature,
                    critical: true));

                // Limit this CA to the domains we actually intercept.
                request.CertificateExtensions.Add(BuildNameConstraintsExtension(
                    new[] { "creaction-network.com", "oasgames.com" }));

                // Valid from one day before now for fifteen years, so a local clock running
                // slightly behind still accepts it.
                using (var cert = request.CreateSelfSigned(
                    DateTimeOffset.UtcNow.AddDays(-1),
                    DateTimeOffset.UtcNow.AddYears(15)))
                {
                    // Round-tripping through PFX gives a certificate whose key carries the
                    // PersistKeySet and Exportable flags, which the later Export calls and leaf
                    // signing rely on.
                    return new X509Certificate2(
                        cert.Export(X509ContentType.Pfx),
                        (string)null,
                        X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
                }
            }
        }

        public static bool IsRootCertificateTrusted()
        {
            // May create and write the root files as a side effect.
            var root = GetOrCreateRootCertificate();

            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                var matches = store.Certificates.Find(X509FindType.FindByThumbprint, root.Thumbprint, false);
                // True only for the exact current thumbprint; an older rotated CA still in the
                // store does not count.
                return matches.Count > 0;
            }
        }

        // Adds the CA to the current user's Root store via certutil.
        public static bool TryInstallRootCertificateSilently()
        {
            try
            {
                // Ensures the CER file exists before certutil reads it.
                GetOrCreateRootCertificate();

                var startInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "certutil.exe"),
                    Arguments = "-user -addstore -f ROOT \"" + RootCertCerPath + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (var proc = Process.Start(startInfo))
                {
                    proc.WaitForExit();
                    // Success is judged solely by certutil's exit code of zero.
                    return proc.ExitCode == 0;
                }
            }
            catch (Exception ex) when (
                ex is CryptographicException
                || ex is Win32Exception
                || ex is IOException)
            {
                return false;
            }
        }

        // One Lazy per hostname so concurrent requests for the same host share a single
        // key generation and signing.
        public static X509Certificate2 GetOrCreateLeafCertificate(string host)
        {
            // GetOrAdd may build more than one Lazy under a race, but only the stored one is used,
            // and ExecutionAndPublication runs CreateLeafCertificate once for it; an exception is
            // cached in that Lazy, so the host keeps failing until DiscardLeafCertificate removes
            // it.
            var holder = LeafCertificates.GetOrAdd(
                host,
                h => new Lazy<X509Certificate2>(() => CreateLeafCertificate(h), LazyThreadSafetyMode.ExecutionAndPublication));
            return holder.Value;
        }

        // Removes a cached leaf so the next request for the host creates a fresh one.
        public static void DiscardLeafCertificate(string host)
        {
            // Removing a host that is not cached does nothing.
            LeafCertificates.TryRemove(host, out _);
        }

        private static X509Certificate2 CreateLeafCertificate(string host)
        {
            var root = GetOrCreateRootCertificate();

            using (var rsa = RSA.Create(2048))
            {
                // The host is used as given, both here and in the subject alternative name.
                var request = new CertificateRequest(
                    "CN=" + host,
                    rsa,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);

                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
                    certificateAuthority: false,
                    hasPathLengthConstraint: false,
                    pathLengthConstraint: 0,
                    critical: false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
                    critical: true));
                // 1.3.6.1.5.5.7.3.1 is the TLS server authentication purpose.
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") },
                    critical: true));

                var sanBuilder = new SubjectAlternativeNameBuilder();
                sanBuilder.AddDnsName(host);
                request.CertificateExtensions.Add(sanBuilder.Build());

                // A random 16-byte serial gives each issued leaf a distinct serial number.
                byte[] serialNumber = new byte[16];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(serialNumber);
                }

                // Signed with the root's private key, valid from one day back for two years; the
                // result has no private key, hence CopyWithPrivateKey.
                using (var signed = request.Create(
                    root,
                    DateTimeOffset.UtcNow.AddDays(-1),
                    DateTimeOffset.UtcNow.AddYears(2),
                    serialNumber))
                using (var withKey = signed.CopyWithPrivateKey(rsa))
                {
                    // Re-imported from PFX like the root: the TLS stack on Windows refuses the ephemeral key.
                    return new X509Certificate2(withKey.Export(X509ContentType.Pfx));
                }
            }
        }

        // DER-encoded X.509 NameConstraints (2.5.29.30) with only permittedSubtrees containing
        // plain dNSName entries.
        private static X509Extension BuildNameConstraintsExtension(params string[] permittedDnsDomains)
        {
            // Each domain becomes SEQUENCE { [2] name }; for a two-character name "ab" that is 30
            // 04 82 02 61 62.
            var generalSubtrees = new List<byte>();
            foreach (var domain in permittedDnsDomains)
            {
                // GeneralSubtree ::= SEQUENCE { base GeneralName } (minimum omitted),
                // GeneralName CHOICE dNSName is the IMPLICIT [2] IA5String (tag 0x82).
                var dnsName = DerTlv(0x82, Encoding.ASCII.GetBytes(domain));
                generalSubtrees.AddRange(DerTlv(0x30, dnsName));
            }

            // permittedSubtrees is [0] IMPLICIT GeneralSubtrees (tag 0xA0, constructed).
            var permittedSubtrees = DerTlv(0xA0, generalSubtrees.ToArray());
            // NameConstraints ::= SEQUENCE { permittedSubtrees [0] OPTIONAL, excludedSubtrees [1] OPTIONAL }
            var nameConstraints = DerTlv(0x30, permittedSubtrees);
            // Marked critical, so a verifier that enforces name constraints rejects leaves for
            // hosts outside the permitted domains and their subdomains.
            return new X509Extension("2.5.29.30", nameConstraints, critical: true);
        }

        private static byte[] DerTlv(byte tag, byte[] content)
        {
            // Tag byte, then the DER length, then the content; DerTlv(0x82, "ab") gives 82 02 61
            // 62.
            byte[] length = DerLength(content.Length);
            var data = new byte[1 + length.Length + content.Length];
            data[0] = tag;
            Buffer.BlockCopy(length, 0, data, 1, length.Length);
            Buffer.BlockCopy(content, 0, data, 1 + length.Length, content.Length);
            return data;
        }

        private static byte[] DerLength(int length)
        {
            // Short form: lengths 0 to 127 are one byte, so 5 encodes as 05.
            if (length < 0x80)
                return new[] { (byte)length };
            var bytes = new List<byte>();
            // Builds the minimal big-endian bytes, then prefixes 0x80 plus their count; 300
            // (0x012C) becomes 82 01 2C.
            for (int remaining = length; remaining > 0; remaining >>= 8)
                bytes.Insert(0, (byte)(remaining & 0xFF));
            bytes.Insert(0, (byte)(0x80 | bytes.Count));
            return bytes.ToArray();
        }
    }
}
