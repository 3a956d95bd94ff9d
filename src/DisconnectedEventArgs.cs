/*
 * Event arguments that record the source of a disconnection, set once by the constructor and
 * readable only through Source.
 */
using System;

namespace Habbo
{
    public class DisconnectedEventArgs : EventArgs
    {
        private DisconnectionSource _source;
        public DisconnectionSource Source { get { return _source; } }

        public DisconnectedEventArgs(DisconnectionSource Source)
        {
            this._source = Source;
        }
    }
}
