using System;
using System.Collections.Generic;

namespace VELVEREN.CodeSigningUtility
{
    /// <summary>
    /// Parses "&lt;command&gt; -key value ..." arguments. The first argument is always the command.
    /// </summary>
    public class CodeSigningParams
    {
        public static string Usage = "<command> [-sdir <execDirectory>] [-pcertloc <public_certificateLocation>] [-pcertpw <public_certificatePassword] [-cloc <certificateLocation>] [-cpw <certificatePassword] [-nthreads <numberOfThreads>]";
        public string Command;
        public string CertLocation;
        public string CertPassword;
        public string PublicCertLocation;
        public string PublicCertPassword;
        private Dictionary<string, Action<string>> ParamActions;
        public string Directory = "./";
        public int ThreadCount = 1;

        /// <summary>
        /// Keys are matched after leading dashes are trimmed and the key is lowercased, so "-SDIR"
        /// and "--sdir" both select "sdir". Backslashes in paths become forward slashes.
        /// </summary>
        private Dictionary<string, Action<string>> BuildActions() => new Dictionary<string, Action<string>>()
      {
        {
          "sdir",
          (Action<string>) (val =>
          {
            this.Directory = val.Replace('\\', '/');
          })
        },
        {
          "cloc",
          (Action<string>) (val =>
          {
            this.CertLocation = val.Replace('\\', '/');
          })
        },
        {
          "cpw",
          (Action<string>) (val =>
          {
            this.CertPassword = val;
          })
        },
        {
          "pcertloc",
          (Action<string>) (val =>
          {
            this.PublicCertLocation = val.Replace('\\', '/');
          })
        },
        {
          "pcertpw",
          (Action<string>) (val =>
          {
            this.PublicCertPassword = val;
          })
        },
        {
          "nthreads",
          (Action<string>) (val =>
          {
            // Int32.Parse throws FormatException on non-numeric input.
            this.ThreadCount = Int32.Parse(val);
          })
        }
      };

        /// <summary>
        /// Throws ArgumentException when no arguments are given. An unknown key throws
        /// KeyNotFoundException from the dictionary lookup.
        /// </summary>
        public CodeSigningParams(string[] args)
        {
            this.ParamActions = this.BuildActions();
            if (args.Length < 1)
                throw new ArgumentException("Invalid Parameters Specified");
            this.Command = args[0];
            // Each key consumes the next argument as its value, so the index advances by two per
            // pair.
            for (int index = 1; index < args.Length; ++index)
                this.ParamActions[args[index].TrimStart('-').TrimEnd().ToLower()](args[++index]);
        }
    }
}
