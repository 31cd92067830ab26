// Stand-in for Windows CNG's CngKey, whose every call throws PlatformNotSupportedException off Windows:
// Create makes a real key on the curve that the algorithm names, held in .NET's ECDsa; Export and Import take PKCS#8.
using System.Collections.Generic;

namespace System.Security.Cryptography
{
    public sealed class CngKey
    {
        private static readonly Dictionary<CngAlgorithm, ECCurve> Curves = new Dictionary<CngAlgorithm, ECCurve>()
        {
            { CngAlgorithm.ECDsaP256, ECCurve.NamedCurves.nistP256 },
            { CngAlgorithm.ECDsaP384, ECCurve.NamedCurves.nistP384 },
            { CngAlgorithm.ECDsaP521, ECCurve.NamedCurves.nistP521 }
        };

        public ECDsa Key { get; }

        private CngKey(ECDsa key)
        {
            this.Key = key;
        }

        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            return new CngKey(ECDsa.Create(Curves[algorithm]));
        }

        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            CheckFormat(format);
            ECDsa key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(keyBlob, out _);
            return new CngKey(key);
        }

        public byte[] Export(CngKeyBlobFormat format)
        {
            CheckFormat(format);
            return this.Key.ExportPkcs8PrivateKey();
        }

        private static void CheckFormat(CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.Pkcs8PrivateBlob)
                throw new NotSupportedException("Only the PKCS#8 private blob is supported: " + format);
        }
    }
}
