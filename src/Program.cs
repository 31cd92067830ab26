using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VELVEREN.CodeSigningUtility
{
    public class Program
    {
        /// <summary>
        /// {0} is the certificate path, {1} the password quoted by QuoteArgument, and {2} a run of
        /// quoted file paths.
        /// </summary>
        private const string CODE_SIGN_CMD = "sign /v /debug /fd SHA512 /f \"{0}\" /p {1} /td SHA512 {2}";
        /// <summary>
        /// Upper bound used when packing file paths into a single signtool command line.
        /// </summary>
        private const int MAX_COMMAND_LENGTH = 30000;
        private static List<Regex> _regexPatterns = new List<Regex>();
        private const string DOT_EXE = "\\.exe";
        private const string DOT_DLL = "\\.dll";

        /// <summary>
        /// Returns 0 on success. Any exception prints diagnostics and usage, then returns 1.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                CodeSigningParams param = new CodeSigningParams(args);
                switch (param.Command.ToLower())
                {
                    case "certgen":
                        Program.ProcessCertGen(param);
                        break;
                    case "sign":
                        Program.ProcessSign(param);
                        break;
                    default:
                        throw new ArgumentException("Invalid Parameters Specified");
                }
            }
            catch (Exception ex)
            {
                // Task.WaitAll in ProcessSign wraps signing failures in an AggregateException, so
                // each inner exception is printed before the InnerException chain.
                if (ex is AggregateException aggregateException)
                {
                    foreach (Exception innerException in aggregateException.InnerExceptions)
                        Console.WriteLine(innerException);
                }
                do
                {
                    Console.WriteLine("\n******\n" + ex);
                    ex = ex.InnerException;
                }
                while (ex != null);
                Console.WriteLine(CodeSigningParams.Usage);
                Console.WriteLine("Commands: \ncertgen\t- Generates new code signing certificates and exports them to the current directory\nsign\t- Signs dlls recursively based on the provided execution directory");
                return 1;
            }
            return 0;
        }

        private static void ProcessCertGen(CodeSigningParams param)
        {
            X509Certificate2[] certificates = CertificateUtility.GenerateCertificates();
            X509Certificate2 caCert = certificates[0];
            X509Certificate2 signingCert = certificates[1];
            string currentDirectory = Environment.CurrentDirectory;
            // The output file names are relative, so the working directory is switched to -sdir
            // and restored afterwards.
            Environment.CurrentDirectory = param.Directory;
            // Both PFX files are protected by the -cpw password.
            caCert.WritePrivateToFile(param.CertPassword, "ca_cert.pfx");
            caCert.WritePublicToFile("ca_cert.cer");
            signingCert.WritePrivateToFile(param.CertPassword, "signing_cert.pfx");
            signingCert.WritePublicToFile("signing_cert.cer");
            Environment.CurrentDirectory = currentDirectory;
        }

        /// <summary>
        /// Case-insensitive check on the file name ending only.
        /// </summary>
        private static bool IsPEFile(string file) => file.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase) || file.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Reads a JSON string array from the AwAssemblyPatterns app setting. Each entry becomes a
        /// .dll pattern and a .exe pattern.
        /// </summary>
        static Program()
        {
            string json = ConfigurationManager.AppSettings.Get("AwAssemblyPatterns");
            new JavaScriptSerializer().Deserialize<string[]>(json).ToList().ForEach(s => Program.AddRegex(s));
        }

        private static void AddRegex(string regex)
        {
            // The patterns are unanchored, so IsMatch succeeds anywhere in the file name.
            Program._regexPatterns.Add(new Regex(regex + Program.DOT_DLL, RegexOptions.IgnoreCase | RegexOptions.Compiled));
            Program._regexPatterns.Add(new Regex(regex + Program.DOT_EXE, RegexOptions.IgnoreCase | RegexOptions.Compiled));
        }

        /// <summary>
        /// Quotes a value for the Windows argument parser. Backslashes before a quote are doubled
        /// and the quote is escaped, and trailing backslashes are doubled so they do not escape the
        /// closing quote. Example: a"b\ becomes "a\"b\\". Null or empty input is returned
        /// unchanged.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            string escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        private static void ProcessSign(CodeSigningParams param)
        {
            string currentDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = param.Directory;
            Stopwatch sw = new Stopwatch();
            sw.Start();
            List<string> awFiles = new List<string>();
            List<string> tpFiles = new List<string>();
            Directory.EnumerateFiles("./", "*", SearchOption.AllDirectories)
                .Where(file => Program.IsPEFile(file))
                .ToList().ForEach(file =>
            {
                file = file.Replace('\\', '/');
                string fName = Path.GetFileName(file);
                // Names matching an AwAssemblyPatterns regex are signed with the -pcertloc
                // certificate, and all other files with the -cloc certificate.
                if (Program._regexPatterns.Any(pattern => pattern.IsMatch(fName)))
                {
                    awFiles.Add(file);
                }
                else
                    tpFiles.Add(file);
            });
            // Without -pcertloc, the matching files are left unsigned.
            if (param.PublicCertLocation == null)
                awFiles.Clear();
            List<List<string>> awFileArgs = Program.GetChunkedFileArgs(awFiles, param.ThreadCount);
            // Both groups are signed concurrently, each spread over its chunks by
            // Parallel.ForEach. A failed signtool run throws CodeSigningException, which reaches
            // Main through WaitAll.
            Task awTask = Task.Run(() => Parallel.ForEach(awFileArgs, arg =>
            {
                foreach (string file in arg)
                {
                    // Each entry of arg holds several quoted paths and is passed as {2}.
                    string arguments = string.Format(Program.CODE_SIGN_CMD, param.PublicCertLocation.Replace('\\', '/'), Program.QuoteArgument(param.PublicCertPassword), file);
                    if (!SignUtility.RunCmd(SignUtility.SignToolPath, arguments))
                        throw new CodeSigningException("Sign tool returned non success status code");
                }
            }));
            List<List<string>> tpFileArgs = Program.GetChunkedFileArgs(tpFiles, param.ThreadCount);
            Task tpTask = Task.Run(() => Parallel.ForEach(tpFileArgs, arg =>
            {
                foreach (string file in arg)
                {
                    string arguments = string.Format(Program.CODE_SIGN_CMD, param.CertLocation.Replace('\\', '/'), Program.QuoteArgument(param.CertPassword), file);
                    if (!SignUtility.RunCmd(SignUtility.SignToolPath, arguments))
                        throw new CodeSigningException("Sign tool returned non success status code");
                }
            }));
            Task.WaitAll(new Task[2] { awTask, tpTask });
            sw.Stop();
            Console.WriteLine("Files Signed: {0}\nThreads: {1}\nTime: {2}s", tpFiles.Count + awFiles.Count, param.ThreadCount, TimeSpan.FromMilliseconds(sw.ElapsedMilliseconds).TotalSeconds);
            Environment.CurrentDirectory = currentDirectory;
        }

        /// <summary>
        /// Splits the files into groups of files.Count / nChunk, with at least one per group. Each
        /// group is a list of strings of ' "path"' segments, and each string stays within
        /// MAX_COMMAND_LENGTH. Example: 10 files with nChunk 3 gives groups of 3, 3, 3 and 1, so
        /// there can be one more group than nChunk.
        /// </summary>
        private static List<List<string>> GetChunkedFileArgs(List<string> files, int nChunk)
        {
            StringBuilder sb = new StringBuilder();
            int numPerChunk = Math.Max(1, files.Count / nChunk);
            string filePathPortionFormat = " \"{0}\"";
            List<List<string>> chunks = new List<List<string>>();
            int filesIndex = 0;
            while (filesIndex < files.Count)
            {
                List<string> chunk = new List<string>();
                for (int index = 0; index < numPerChunk && filesIndex < files.Count; ++index)
                {
                    string portion = string.Format(filePathPortionFormat, files[filesIndex++]);
                    // The tool path and command template are counted as overhead. When the next
                    // path would go over the limit, the current string is closed and a new one is
                    // started.
                    if (portion.Length + sb.Length + SignUtility.SignToolPath.Length + Program.CODE_SIGN_CMD.Length > Program.MAX_COMMAND_LENGTH)
                    {
                        chunk.Add(sb.ToString());
                        sb.Clear();
                    }
                    sb.Append(portion);
                }
                string lastFilePath = sb.ToString();
                if (!string.IsNullOrWhiteSpace(lastFilePath))
                    chunk.Add(lastFilePath);
                chunks.Add(chunk);
                sb.Clear();
            }
            return chunks;
        }
    }
}
