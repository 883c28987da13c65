/*
 * Exception type for this library, with an optional HTTP status.
 */
using System;

namespace IDCSClient
{
    public class IdcsException : Exception
    {
        /// <summary>
        /// Stays 0 unless the status constructor is used; the token flows pass the HTTP response
        /// code.
        /// </summary>
        private int status;

        public IdcsException() : base() { }
        public IdcsException(String msg) : base(msg) { }
        public IdcsException(int status, String msg) : base(msg)
        {
            this.status = status;
        }
        public int getStatus()
        {
            return this.status;
        }
    }
}
