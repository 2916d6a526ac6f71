/*
 * Event data carrying one talronorDevice, fixed when constructed.
 */
using System;

namespace melriFen
{
    public class DeviceArgs : EventArgs
    {
        public DeviceArgs(talronorDevice device)
        {
            Device = device;
        }

        public talronorDevice Device { get; private set; }
    }
}
