/*
 * Declares an exception with the three usual constructors, each handing its message and inner
 * exception unchanged to the base Exception class.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{
    public class SHA1EncryptionNotSupportedException : Exception
    {
        public SHA1EncryptionNotSupportedException()
        {
        }

        public SHA1EncryptionNotSupportedException(string message) : base(message)
        {
        }

        public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
