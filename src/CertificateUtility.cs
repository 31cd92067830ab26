using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace VELVEREN.CodeSigningUtility
{
    /// <summary>
    /// Builds a self-signed CA certificate and a code signing certificate issued by it. Both use
    /// new P-521 keys and are valid for seven years.
    /// </summary>
    public static class CertificateUtility
    {
        /// <summary>
        /// Returns the CA certificate at index 0 and the signing certificate at index 1, each
        /// carrying its private key. Callers rely on these positions.
        /// </summary>
        public static X509Certificate2[] GenerateCertificates()
        {
            AsymmetricCipherKeyPair caBCKeyPair = GetEcP521Key().ToBCKey();

            // The converter encodes the CN as PrintableString instead of the library's default
            // string type.
            X509Name issuerDN = new X509Name(false, "cn=LanvaRen Code Signing CA", new X509PrintableConverter());
            BigInteger caSerial = BigInteger.ValueOf(new Random().Next());
            // One AKI is built from the CA key, name and serial and is put on both certificates.
            // This makes the signing certificate point at the CA that signs it.
            AuthorityKeyIdentifier aki = new AuthorityKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(caBCKeyPair.Public), new GeneralNames(new GeneralName(issuerDN)), caSerial);

            X509V3CertificateGenerator caGen = new X509V3CertificateGenerator();
            Asn1SignatureFactory caSignFac = new Asn1SignatureFactory(X9ObjectIdentifiers.ECDsaWithSha512.Id, caBCKeyPair.Private);
            caGen.SetIssuerDN(issuerDN);
            // Starting a day back keeps the certificates valid on machines whose clocks run
            // behind.
            caGen.SetNotBefore(DateTime.Now.AddDays(-1));
            caGen.SetNotAfter(DateTime.Now.AddYears(7));
            caGen.SetPublicKey(caBCKeyPair.Public);
            caGen.SetSerialNumber(caSerial);
            caGen.SetSubjectDN(issuerDN);
            SubjectKeyIdentifier ski = new SubjectKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(caBCKeyPair.Public));
            caGen.AddExtension(X509Extensions.SubjectKeyIdentifier.Id, false, (Asn1Encodable)ski);
            // Critical, with CA set to true, so this certificate may issue others.
            caGen.AddExtension(X509Extensions.BasicConstraints.Id, true, (Asn1Encodable)new BasicConstraints(true));
            caGen.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false, aki);
            caGen.AddExtension(X509Extensions.KeyUsage.Id, false, (Asn1Encodable)new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyCertSign));
            caGen.AddExtension(X509Extensions.ExtendedKeyUsage.Id, false, new ExtendedKeyUsage(new KeyPurposeID[2]
              {
        KeyPurposeID.IdKPCodeSigning,
        KeyPurposeID.IdKPTimeStamping
              }));
            // The signing certificate below is also signed with caSignFac, which uses the CA
            // private key. Its issuer DN equals the CA subject.
            X509Certificate2 caCert = caGen.Generate((ISignatureFactory)caSignFac).AttachPrivateKey(caBCKeyPair.Private);
            AsymmetricCipherKeyPair signBCKeyPair = GetEcP521Key().ToBCKey();
            X509V3CertificateGenerator signingGen = new X509V3CertificateGenerator();
            signingGen.SetIssuerDN(issuerDN);
            signingGen.SetNotBefore(DateTime.Now.AddDays(-1));
            signingGen.SetNotAfter(DateTime.Now.AddYears(7));
            signingGen.SetPublicKey(signBCKeyPair.Public);
            signingGen.SetSerialNumber(BigInteger.ValueOf(new Random().Next()));
            signingGen.SetSubjectDN(new X509Name("cn=LanvaRen Code Signing " + Guid.NewGuid().ToString()));
            SubjectKeyIdentifier subKeyIdentifier = new SubjectKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(signBCKeyPair.Public));
            signingGen.AddExtension(X509Extensions.SubjectKeyIdentifier.Id, false, (Asn1Encodable)subKeyIdentifier);
            signingGen.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false, aki);
            signingGen.AddExtension(X509Extensions.KeyUsage.Id, false, (Asn1Encodable)new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            signingGen.AddExtension(X509Extensions.ExtendedKeyUsage.Id, false, new ExtendedKeyUsage(new KeyPurposeID[2]
              {
        KeyPurposeID.IdKPCodeSigning,
        KeyPurposeID.IdKPTimeStamping
              }));
            return new X509Certificate2[2]
            {
                caCert,
                signingGen.Generate((ISignatureFactory) caSignFac).AttachPrivateKey(signBCKeyPair.Private)
            };
        }

        /// <summary>
        /// Creates a persisted machine-wide key named by a fresh GUID, so each call leaves a new
        /// key in the machine store. Plaintext export is required because ToBCKey exports the key
        /// as PKCS#8.
        /// </summary>
        private static CngKey GetEcP521Key()
        {
            CngKeyCreationParameters creationOptions = new CngKeyCreationParameters();
            creationOptions.ExportPolicy = CngExportPolicies.AllowExport | CngExportPolicies.AllowPlaintextExport;
            creationOptions.KeyCreationOptions = CngKeyCreationOptions.MachineKey | CngKeyCreationOptions.OverwriteExistingKey;
            creationOptions.KeyUsage = new CngKeyUsages?(CngKeyUsages.Signing);
            return CngKey.Create(CngAlgorithm.ECDsaP521, Guid.NewGuid().ToString(), creationOptions);
        }
    }

    /// <summary>
    /// Encodes every name attribute value as PrintableString, whatever its OID.
    /// </summary>
    internal class X509PrintableConverter : X509NameEntryConverter
    {
        public override Asn1Object GetConvertedValue(DerObjectIdentifier oid, string value)
        {
            return (Asn1Object)new DerPrintableString(value);
        }
    }
}
