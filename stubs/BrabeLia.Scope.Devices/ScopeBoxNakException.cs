// Stand-in for the scope box driver library (not served by any registry): the box's refusal.
using System;

namespace BrabeLia.Scope.Devices.ScopeBox
{
    public class ScopeBoxNakException : Exception
    {
        public int ErrorCode { get; private set; }

        public ScopeBoxNakException(int errorCode, string message)
            : base(string.Format("NAK {0}: {1}", errorCode, message))
        {
            ErrorCode = errorCode;
        }
    }
}
