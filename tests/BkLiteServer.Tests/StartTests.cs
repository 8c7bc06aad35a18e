/*
 * Checks that the server accepts a station on each of ports 3001 to 3008 and shows Ready after it
 * leaves, then closes the shared window on its UI thread and expects every port to refuse
 * connections.
 */
using System;
using System.Net.Sockets;
using Xunit;

namespace BkLiteServer.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_ListensOnEveryStationPort_AndClosingTheWindowStopsIt()
        {
            for (int station = 1; station <= 8; station++)
            {
                using (new Station(station))
                {
                }
                Assert.Equal("Ready", Server.Label(station));
            }

            Server.Form.Invoke(new Action(Server.Form.Close));
            Assert.True(Server.UiThread.Join(10000));

            for (int station = 1; station <= 8; station++)
            {
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 3000 + station));
            }
        }
    }
}
