using System;

namespace WindowsFormsApp2 {
    /// <summary>
    /// Carries the status byte that ThreadTask raises with StatusChanged.
    /// </summary>
    public class SenorDataArgs : EventArgs {
        private byte _status;
        public SenorDataArgs(byte status) {
            _status = status;
        }
        public byte Status {
            get { return _status; }
        }
    }
}
