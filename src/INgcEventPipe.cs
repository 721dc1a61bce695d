/*
 * Declares a disposable event pipe that accepts posted events, reports its Count and last network
 * status, and calls a registered callback with an integer FIFO usage value.
 */
using System;

namespace Cyravo.CymeVo
{
    public delegate void CallbackDelegate(int fifoUsage);

    public interface INgcEventPipe : IDisposable
    {
        INetworkStatus GetLastNetworkStatus();
        void Clear();
        bool Poste(INgcEvent ev);
        void SetCallback(CallbackDelegate callback);
        int Count { get; }
        TimeSpan StillAliveWatchdogDelay { get; set; }
        INotifFactory NotifFactory { get; set; }
    }
}
