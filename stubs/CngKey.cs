// Stand-in for Windows CNG's CngKey, whose every call throws PlatformNotSupportedException off Windows:
// Create makes a real key on the curve that the algorithm names, held in .NET's ECDsa; Export and Import take the PKCS#8 blob, the only format the code uses.
using System.Collections.Generic;

namespace System.Security.Cryptography
{
    public sealed class CngKey
    {
        private static readonly Dictionary<CngAlgorithm, ECCurve> Curves = new Dictionary<CngAlgorithm, ECCurve>()
        {
            { CngAlgorithm.ECDsaP521, ECCurve.NamedCurves.nistP521 }
        };

        public ECDsa Key { get; }

        private CngKey(ECDsa key)
        {
            this.Key = key;
        }

        /// <summary>
        /// Ignores keyName, which in CNG would make a persisted key.
        /// </summary>
        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            return new CngKey(ECDsa.Create(Curves[algorithm]));
        }

        public static CngKey Import(byte[] keyBlob, CngKeyBlobFormat format)
        {
            ECDsa key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(keyBlob, out _);
            return new CngKey(key);
        }

        public byte[] Export(CngKeyBlobFormat format)
        {
            return this.Key.ExportPkcs8PrivateKey();
        }
    }
}
