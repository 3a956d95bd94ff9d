/*
 * Event arguments for a received string and its source; handlers can overwrite the public Data and
 * Forward fields, while Source stays read-only.
 */
using System;

namespace Habbo
{
    public class ReceivedDataEventArgs : EventArgs
    {
        private DataSource _source;
        public DataSource Source { get { return _source; } }

        public string Data = string.Empty;
        public bool Forward = true;
        public ReceivedDataEventArgs(string Data, DataSource Source)
        {
            this.Data = Data;
            this._source = Source;
        }
    }
}
