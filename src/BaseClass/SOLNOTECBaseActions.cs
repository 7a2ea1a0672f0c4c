using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of a hub that links devices: the callbacks it raises and its link state.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole { get; set; }
        public Action<string, Exception> onException { get; set; }

        /// <summary>onBegin and onEnd bracket a link call.</summary>
        public Action onBegin { get; set; }
        public Action onEnd { get; set; }

        /// <summary>Raised for each address that is not valid.</summary>
        public Action onInvalidIP { get; set; }

        /// <summary>Raised with a message for each fault the hub or its devices report.</summary>
        public Action<string> onError { get; set; }

        /// <summary>Raised once for each device that is established.</summary>
        public Action<SOLNOTECBaseDevice> onAdd { get; set; }

        /// <summary>Raised when a device's state changes.</summary>
        public Action<SOLNOTECBaseDevice> onUpdate { get; set; }

        public bool isLinked { get; set; }
        public bool isOnline { get; set; }

        public virtual void Dispose()
        {
        }
    }
}
