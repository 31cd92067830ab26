using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace VELVEREN.CodeSigningUtility.Tests
{
    // One class: GenCertAndSign works in the current directory, so these tests run one at a time.
    public class CodeSigningUtilityTests
    {
        private const string Password = "test-pw";
        /// <summary>
        /// The program's own assembly is both run through dotnet and copied as a real PE file to
        /// sign.
        /// </summary>
        private static readonly string ProgramDll = typeof(CertificateUtility).Assembly.Location;

        private static (int Code, string Output) Run(string file, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
            // ArgumentList passes each argument as it is, so paths with spaces stay one argument.
            args.ToList().ForEach(info.ArgumentList.Add);
            using Process process = Process.Start(info);
            // Both streams are joined, so Contains checks match text from either.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        private static (int Code, string Output) RunProgram(params string[] args) => Run("dotnet", new[] { ProgramDll }.Concat(args).ToArray());

        private static string NewFolder()
        {
            // A Guid name keeps every run's folder apart.
            string folder = Path.Combine(Path.GetTempPath(), "codesign-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string CertGen()
        {
            string folder = NewFolder();
            Assert.Equal(0, RunProgram("certgen", "-sdir", folder, "-cpw", Password).Code);
            return folder;
        }

        private static void AssertVerifies(string file, string caCer, string expected = "Signature verification: ok")
        {
            // osslsigncode's -CAfile reads PEM, so the DER .cer is rewritten beside it.
            string caPem = caCer + ".pem";
            File.WriteAllText(caPem, X509CertificateLoader.LoadCertificateFromFile(caCer).ExportCertificatePem());
            (int code, string output) = Run("osslsigncode", "verify", "-CAfile", caPem, "-in", file);
            Assert.True(code == 0, output);
            Assert.Contains(expected, output);
        }

        [Fact]
        public void CertGen_WritesCaAndCodeSigningCertificateWithKeys()
        {
            string folder = CertGen();
            X509Certificate2 ca = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(folder, "ca_cert.pfx"), Password);
            X509Certificate2 signing = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(folder, "signing_cert.pfx"), Password);
            Assert.True(ca.HasPrivateKey && signing.HasPrivateKey);
            // 521 bits is the P-521 curve.
            Assert.Equal(521, signing.GetECDsaPublicKey().KeySize);
            Assert.Equal(ca.Thumbprint, X509CertificateLoader.LoadCertificateFromFile(Path.Combine(folder, "ca_cert.cer")).Thumbprint);
            Assert.Equal(signing.Thumbprint, X509CertificateLoader.LoadCertificateFromFile(Path.Combine(folder, "signing_cert.cer")).Thumbprint);
            // Throws, failing the test, unless the CA's key made the signing certificate's
            // signature.
            DotNetUtilities.FromX509Certificate(signing).Verify(DotNetUtilities.FromX509Certificate(ca).GetPublicKey());
            // 1.3.6.1.5.5.7.3.3 is the code-signing extended key usage.
            Assert.Contains(signing.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>(), oid => oid.Value == "1.3.6.1.5.5.7.3.3");
        }

        /// <summary>
        /// No arguments, an option missing its value, an unknown option and an unknown command.
        /// </summary>
        [Theory]
        [InlineData]
        [InlineData("certgen", "-sdir")]
        [InlineData("certgen", "-nosuchoption", "x")]
        [InlineData("nosuchcommand")]
        public void WrongCommandLine_PrintsUsageAndExits1(params string[] args)
        {
            (int code, string output) = RunProgram(args);
            Assert.Equal(1, code);
            Assert.Contains(CodeSigningParams.Usage, output);
        }

        [Fact]
        public void ToCngKey_ToBCKey_GivesTheSameKeyPair()
        {
            IAsymmetricCipherKeyPairGenerator generator = GeneratorUtilities.GetKeyPairGenerator("ECDSA");
            generator.Init(new ECKeyGenerationParameters(Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP521r1, new SecureRandom()));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            // The round trip through CngKey must keep both the private scalar and the public
            // point.
            AsymmetricCipherKeyPair back = pair.ToCngKey().ToBCKey();
            Assert.Equal(((ECPrivateKeyParameters)pair.Private).D, ((ECPrivateKeyParameters)back.Private).D);
            Assert.Equal(((ECPublicKeyParameters)pair.Public).Q, ((ECPublicKeyParameters)back.Public).Q);
        }

        [Fact]
        public void Sign_SignsThirdPartyFilesAndLeavesTheRest()
        {
            string certs = CertGen();
            string tree = NewFolder();
            Directory.CreateDirectory(Path.Combine(tree, "sub"));
            string[] thirdParty = { Path.Combine(tree, "one.dll"), Path.Combine(tree, "sub", "two.dll"), Path.Combine(tree, "sub", "three.exe") };
            // The own assembly and the text file must come out byte for byte unchanged; only the
            // three third-party files count as signed.
            string own = Path.Combine(tree, "sub", "VELVEREN.Sample.dll"), text = Path.Combine(tree, "notes.txt");
            foreach (string file in thirdParty.Append(own))
                File.Copy(ProgramDll, file);
            File.WriteAllText(text, "not a PE file");

            (int code, string output) = RunProgram("sign", "-sdir", tree, "-cloc", Path.Combine(certs, "signing_cert.pfx"), "-cpw", Password, "-nthreads", "2");

            Assert.True(code == 0, output);
            Assert.Contains("Files Signed: 3", output);
            foreach (string file in thirdParty)
                AssertVerifies(file, Path.Combine(certs, "ca_cert.cer"));
            Assert.Equal(File.ReadAllBytes(ProgramDll), File.ReadAllBytes(own));
            Assert.Equal("not a PE file", File.ReadAllText(text));
        }

        [Fact]
        public void Sign_WithAPublicCertificate_SignsOwnAssembliesWithIt()
        {
            // Two certgen runs give two separate CAs, so each file verifies only against the CA
            // that signed it.
            string certs = CertGen(), publicCerts = CertGen(), tree = NewFolder();
            string own = Path.Combine(tree, "VELVEREN.Sample.dll"), thirdParty = Path.Combine(tree, "one.dll");
            File.Copy(ProgramDll, own);
            File.Copy(ProgramDll, thirdParty);
            (int code, string output) = RunProgram("sign", "-sdir", tree, "-cloc", Path.Combine(certs, "signing_cert.pfx"), "-cpw", Password,
                "-pcertloc", Path.Combine(publicCerts, "signing_cert.pfx"), "-pcertpw", Password);
            Assert.True(code == 0, output);
            Assert.Contains("Files Signed: 2", output);
            AssertVerifies(own, Path.Combine(publicCerts, "ca_cert.cer"));
            AssertVerifies(thirdParty, Path.Combine(certs, "ca_cert.cer"));
        }

        [Fact]
        public void Sign_WithAWrongPassword_Exits1()
        {
            string certs = CertGen();
            string tree = NewFolder();
            File.Copy(ProgramDll, Path.Combine(tree, "one.dll"));
            (int code, string output) = RunProgram("sign", "-sdir", tree, "-cloc", Path.Combine(certs, "signing_cert.pfx"), "-cpw", "wrong");
            Assert.Equal(1, code);
            // A wrong password surfaces as a failure of the sign tool.
            Assert.Contains("Sign tool returned non success status code", output);
        }

        [Fact]
        public void GenCertAndSign_TrustsTheCaOnceAndSignsWithATimestamp()
        {
            // HOME is pointed at the temp folder so the store stub, which builds its path from the
            // user profile, writes under it.
            string folder = NewFolder(), home = Environment.GetEnvironmentVariable("HOME"), current = Environment.CurrentDirectory;
            string dll = Path.Combine(folder, "library.dll");
            File.Copy(ProgramDll, dll);
            Environment.SetEnvironmentVariable("HOME", folder);
            Environment.CurrentDirectory = folder;
            try
            {
                Assert.True(SignUtility.GenCertAndSign(dll));
                // Read before the second call so the certificate can be shown to be reused, not
                // regenerated.
                string pfx = File.ReadAllText("signer_cert.pfx");
                // Single fails unless exactly one CA certificate was added to the Root store.
                string ca = Directory.GetFiles(Path.Combine(folder, ".x509stores", "LocalMachine", "Root"), "*.cer").Single();
                // Expecting a timestamp line proves the signature was timestamped, not just made.
                AssertVerifies(dll, ca, "Timestamp time:");

                Assert.True(SignUtility.GenCertAndSign(dll));
                Assert.Equal(pfx, File.ReadAllText("signer_cert.pfx"));
                AssertVerifies(dll, ca, "Timestamp time:");
            }
            finally
            {
                // Current directory and environment are process-wide, so they are restored even
                // when an assertion fails.
                Environment.CurrentDirectory = current;
                Environment.SetEnvironmentVariable("HOME", home);
            }
        }

        [Fact]
        public void RunCmd_StopsAToolThatOutlivesTheTimeout()
        {
            // The shell closes its stdout and stderr before sleeping, so end of output never
            // signals that it has exited and only the timeout can end the run.
            Task<bool> run = Task.Run(() => SignUtility.RunCmd("sh", "-c \"exec >&- 2>&-; sleep 60\"", null, 100));
            // Bounds the wait so a RunCmd that hangs fails the test instead of blocking it for the
            // full 60 seconds.
            Assert.True(run.Wait(10000));
            Assert.False(run.Result);
        }
    }
}
