// Stand-in for the Mini-Circuits solid-state RF switch library (a device), with only what MainForm.SetSwitch
// calls: connect, then connect the common port to one numbered port, 1 to 16, and keep it there.
using System;

namespace mcl_SolidStateSwitch_NET45
{
    public class SolidStateSwitch
    {
        bool connected;

        public int Port { get; private set; }

        public void Connect()
        {
            connected = true;
        }

        public void SetPort(int port)
        {
            if (!connected)
            {
                throw new InvalidOperationException("the switch is not connected.");
            }
            if (port < 1 || port > 16)
            {
                throw new ArgumentOutOfRangeException("port", port, "the switch has ports 1 to 16.");
            }
            Port = port;
        }
    }
}
