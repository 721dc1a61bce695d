/*
 * An ApplicationException subclass whose only constructor takes the message text.
 */
using System;

namespace Cyravo.CymeVo
{
    public class NgvException : ApplicationException
    {
        public NgvException(string message)
            : base(message)
        {
        }
    }
}
