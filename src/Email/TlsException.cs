/*
 * Exception for TLS errors that also keeps its message in m_bstrError. The second constructor
 * first formats nValue into the format string's {0}.
 */
using System;

namespace Evneno.Email
{
    internal class TlsException : Exception
    {
        internal string m_bstrError;

        public TlsException(string bstrError, TlsExceptionType nType, TlsExceptionLocation nLocation) : base(bstrError)
        {
            m_bstrError = bstrError;
        }

        public TlsException(string bstrFormat, int nValue, TlsExceptionType nType, TlsExceptionLocation nLocation)
            : this(string.Format(bstrFormat, nValue), nType, nLocation)
        {
        }
    }
}
