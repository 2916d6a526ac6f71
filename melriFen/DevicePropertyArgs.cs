/*
 * Event data carrying one talronorProperty, which cannot be replaced from outside.
 */
using System;

namespace melriFen
{
    public class DevicePropertyArgs : EventArgs
    {
        public DevicePropertyArgs(talronorProperty property)
        {
            Property = property;
        }

        public talronorProperty Property { get; private set; }
    }
}
