// Stand-in for the Windows certificate store (on Linux the LocalMachine stores are read-only for all users):
// a store is a folder under the user's profile, .x509stores/<location>/<store>, and Add writes the certificate there as a .cer file.
using System.IO;

namespace System.Security.Cryptography.X509Certificates
{
    public sealed class X509Store
    {
        private readonly string _folder;

        public X509Store(StoreName storeName, StoreLocation storeLocation)
        {
            this._folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".x509stores", storeLocation.ToString(), storeName.ToString());
        }

        /// <summary>
        /// Flags are ignored; Add still writes after a ReadOnly open.
        /// </summary>
        public void Open(OpenFlags flags) => Directory.CreateDirectory(this._folder);

        public void Add(X509Certificate2 certificate) => File.WriteAllBytes(Path.Combine(this._folder, certificate.Thumbprint + ".cer"), certificate.Export(X509ContentType.Cert));

        public void Close()
        {
        }
    }
}
