using System;

namespace VELVEREN.CodeSigningUtility
{
    /// <summary>
    /// Thrown when a signtool run reports failure while signing files.
    /// </summary>
    public class CodeSigningException : Exception
    {
        public CodeSigningException(string message)
          : base(message)
        {
        }
    }
}
