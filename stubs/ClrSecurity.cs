// Stand-in for the CLR Security library (Security.Cryptography), which no registry serves:
// only the members that Extensions.cs calls, making a real self-signed certificate with .NET's CertificateRequest.
using Security.Cryptography.X509Certificates;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.Cryptography.X509Certificates
{
    public enum X509CertificateSignatureAlgorithm
    {
        ECDsaSha512
    }

    public class X509CertificateCreationParameters
    {
        public X500DistinguishedName SubjectName;
        public X509CertificateSignatureAlgorithm SignatureAlgorithm;
        public DateTime StartTime;
        public DateTime EndTime;

        public X509CertificateCreationParameters(X500DistinguishedName subjectName)
        {
            this.SubjectName = subjectName;
        }
    }
}

namespace Security.Cryptography
{
    public static class CngKeyExtensionMethods
    {
        public static X509Certificate2 CreateSelfSignedCertificate(this CngKey key, X509CertificateCreationParameters parameters)
        {
            CertificateRequest request = new CertificateRequest(parameters.SubjectName, key.Key, HashAlgorithmName.SHA512);
            return request.CreateSelfSigned(parameters.StartTime, parameters.EndTime);
        }
    }
}
