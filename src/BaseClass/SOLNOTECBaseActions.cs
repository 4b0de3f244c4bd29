/*
 * Holds the callbacks a driver reports through (console lines, exceptions, errors, invalid address
 * or token, begin, end, a device added or updated) and its linked and online flags; Dispose does
 * nothing here.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidIP;
        public Action onInvalidToken;
        public Action onBegin;
        public Action onEnd;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        public bool isLinked { get; set; }
        public bool isOnline { get; set; }

        public virtual void Dispose()
        {
        }
    }
}
