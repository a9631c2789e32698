using System;

namespace UpdateFirmware
{
    /// <summary>
    /// Delivers a background result on the thread that owns the user interface.
    /// </summary>
    interface ISyncObject
    {
        void Synchronize(Delegate method, params object[] args);
    }
}
