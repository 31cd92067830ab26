using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace VELVEREN.CodeSigningUtility
{
    public static class SignUtility
    {
        /// <summary>
        /// Resolved when the type initializes. It throws if signtool.exe is not next to this
        /// assembly, so every use of SignUtility then fails.
        /// </summary>
        public static string SignToolPath = SignUtility.GetToolLocation("signtool.exe");

        /// <summary>
        /// On first use, creates ./signer_cert.pfx and adds its CA to the local machine Root store,
        /// which needs administrator rights. Later calls reuse the file.
        /// </summary>
        public static bool GenCertAndSign(string dllPath)
        {
            if (!System.IO.File.Exists("./signer_cert.pfx"))
            {
                X509Certificate2[] certificates = CertificateUtility.GenerateCertificates();
                // Rebuilt from the DER export so only the public CA certificate goes into the
                // trust store.
                X509Certificate2 caCert = new X509Certificate2(certificates[0].Export(X509ContentType.Cert));
                X509Certificate2 signingCert = certificates[1];
                X509Store x509Store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                x509Store.Open(OpenFlags.ReadWrite);
                x509Store.Add(caCert);
                signingCert.WritePrivateToFile("<PFX_PASSWORD>", "./signer_cert.pfx");
                x509Store.Close();
            }
            string arguments = string.Format("sign /v /fd SHA512 /f \"{0}\" /p {1} /tr http://timestamp.digicert.com /td SHA512 \"{2}\"", "./signer_cert.pfx", "<PFX_PASSWORD>", dllPath);
            return SignUtility.RunCmd(SignUtility.SignToolPath, arguments);
        }

        /// <summary>
        /// Returns false if the process does not start. Otherwise success means exit code 0, unless
        /// successCheck is given. Both streams are read to the end before the timeout wait begins.
        /// </summary>
        public static bool RunCmd(string cmd, string arguments = "", Func<bool> successCheck = null, int timeout = 10000)
        {
            Process process = new Process();
            process.StartInfo.FileName = cmd;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.Arguments = arguments;
            if (!process.Start())
                return false;
            Console.Write(process.StandardOutput.ReadToEnd());
            Console.Write(process.StandardError.ReadToEnd());
            // After the timeout, the process tree is killed and polled every 10 ms until it has
            // exited.
            for (process.WaitForExit(timeout); !process.HasExited; Thread.Sleep(10))
            {
                Console.WriteLine("Wating for the following process to exit...");
                Console.WriteLine(process.Id);
                process.Kill(true);
            }
            return successCheck == null ? process.ExitCode == 0 : successCheck();
        }

        private static string GetToolLocation(string tool)
        {
            // Looks in the executable's own directory, not the working directory.
            string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), tool);
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
            {
                Console.WriteLine(path);
                throw new Exception("signtool.exe can not be found in the current folder");
            }
            return path;
        }
    }
}
