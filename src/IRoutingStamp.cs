using System;

namespace Cyravo.CymeVo
{
    public interface IRoutingStamp
    {
        /// <summary>
        /// MinValue stands for "not yet sent" or "not yet received".
        /// </summary>
        DateTimeOffset SentAt { get; set; }
        DateTimeOffset ReceivedAt { get; set; }
    }
}
