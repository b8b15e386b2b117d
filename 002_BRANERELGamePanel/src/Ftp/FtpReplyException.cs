using System;

namespace BRANEREL.GamePanel.Ftp
{
    internal sealed class FtpReplyException : Exception
    {
        public FtpReplyException(int code, string message) : base(message)
        {
            Code = code;
        }

        /// <summary>
        /// Numeric FTP reply code given to the constructor, fixed once the exception exists.
        /// </summary>
        public int Code { get; }
    }
}
