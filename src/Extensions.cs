using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Security.Cryptography;
using Security.Cryptography.X509Certificates;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VELVEREN.CodeSigningUtility
{
    public static class Extensions
    {
        /// <summary>
        /// Imports only the private key into CNG, through a PKCS#8 blob.
        /// </summary>
        public static CngKey ToCngKey(this AsymmetricCipherKeyPair @this) => CngKey.Import(PrivateKeyInfoFactory.CreatePrivateKeyInfo(@this.Private).GetDerEncoded(), CngKeyBlobFormat.Pkcs8PrivateBlob);

        /// <summary>
        /// CNG export gives only the private key. A throwaway self-signed certificate is made from
        /// the key just to read the public key in Bouncy Castle form, and its name and dates are
        /// never used. The key's export policy must allow plaintext export.
        /// </summary>
        public static AsymmetricCipherKeyPair ToBCKey(this CngKey @this)
        {
            byte[] derEncoded = @this.Export(CngKeyBlobFormat.Pkcs8PrivateBlob);
            X509CertificateCreationParameters parameters = new X509CertificateCreationParameters(new X500DistinguishedName("cn=nothing"));
            parameters.SignatureAlgorithm = X509CertificateSignatureAlgorithm.ECDsaSha512;
            parameters.StartTime = DateTime.Now.AddDays(-2);
            parameters.EndTime = DateTime.Now.AddYears(3);
            X509Certificate2 cert = @this.CreateSelfSignedCertificate(parameters);
            AsymmetricKeyParameter publicKey = DotNetUtilities.FromX509Certificate(cert).GetPublicKey();
            return new AsymmetricCipherKeyPair(publicKey, PrivateKeyFactory.CreateKey(derEncoded));
        }

        /// <summary>
        /// Writes a PFX with the private key, protected by pw.
        /// </summary>
        public static void WritePrivateToFile(this X509Certificate2 @this, string pw, string file) => @this.WriteCert(X509ContentType.Pfx, pw, file);

        /// <summary>
        /// Writes the DER certificate only, with no private key.
        /// </summary>
        public static void WritePublicToFile(this X509Certificate2 @this, string file) => @this.WriteCert(X509ContentType.Cert, "", file);

        public static void WriteCert(this X509Certificate2 @this, X509ContentType ctype, string pw, string file) => System.IO.File.WriteAllBytes(file, @this.Export(ctype, pw));

        /// <summary>
        /// Round-trips through an in-memory PKCS#12 so the .NET certificate carries the private
        /// key. Exportable lets WritePrivateToFile export a PFX later. The alias and password exist
        /// only for this round trip.
        /// </summary>
        public static X509Certificate2 AttachPrivateKey(this Org.BouncyCastle.X509.X509Certificate @this, AsymmetricKeyParameter privKey)
        {
            Pkcs12Store pkcs12Store = new Pkcs12StoreBuilder().Build();
            MemoryStream memoryStream = new MemoryStream();
            pkcs12Store.SetKeyEntry("LanvaRen Code Signing CA", new AsymmetricKeyEntry(privKey), new X509CertificateEntry[1]
            {
        new X509CertificateEntry(@this)
            });
            pkcs12Store.Save(memoryStream, "password".ToCharArray(), new SecureRandom());
            return new X509Certificate2(memoryStream.ToArray(), "password", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }
    }
}
