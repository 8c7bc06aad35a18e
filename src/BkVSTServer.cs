/*
 * Runs a TCP command server with eight listening sockets on consecutive ports starting at
 * PORT_BASE, and binds each socket to its own reusable BkClientHandler. Start binds the sockets
 * and gives each one a background thread in ThreadListen. That thread accepts connections, hands
 * each accepted socket to the handler for that port, and then starts ConnectionProc on a task.
 * ConnectionProc reads comma-separated text commands and dispatches them to the handler until the
 * peer disconnects or a receive fails. Stop clears the running flag and closes the listeners and
 * client sockets, which unblocks the waiting Accept and Receive calls.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BkLiteServer
{
    class BkVSTServer
    {
        /// <summary>
        /// Size of the fresh buffer allocated for each Receive call; a message longer than this is
        /// read in several pieces, and each piece is handled as its own message.
        /// </summary>
        private const int MAX_BUFFER = 8092;
        private MainForm mainWindow;

        /// <summary>
        /// Checked by each listener loop; Stop sets it false, but a thread blocked in Accept only
        /// sees the change once its socket is closed.
        /// </summary>
        private bool bServerRunning;
        /// <summary>
        /// Listener x binds PORT_BASE + x, so ports 3001 to 3008 map to array slots 0 to 7.
        /// </summary>
        int PORT_BASE = 3001;

        /// <summary>
        /// Parallel arrays indexed by port offset: slot x holds the listener and the handler for
        /// port PORT_BASE + x.
        /// </summary>
        private Socket[] Listener = new Socket[8];
        private BkClientHandler[] clientHandler = new BkClientHandler[8];

        public BkVSTServer(MainForm wnd)
        {
            this.mainWindow = wnd;
        }

        /// <summary>
        /// Creates each handler only once and reuses it across Start calls, with Init reattaching
        /// the main window each time; Bind throws if one of the ports is already in use.
        /// </summary>
        public void Start()
        {
            bServerRunning = true;

            for (int x = 0; x < 8; x++)
            {
                Listener[x] = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                Listener[x].Bind(new IPEndPoint(IPAddress.Any, PORT_BASE + x));
                Listener[x].Listen(5);

                Thread.Sleep(1);

                // One background thread per listener, so these threads do not keep the process
                // alive after the form closes.
                Thread listenThread = new Thread(new ParameterizedThreadStart(ThreadListen));
                listenThread.IsBackground = true;
                listenThread.Start(Listener[x]);

                if (clientHandler[x] == null)
                {
                    clientHandler[x] = new BkClientHandler();
                }
                clientHandler[x].Init(this.mainWindow);
            }
        }

        /// <summary>
        /// sender is the listening Socket passed by Start; its local port decides which handler
        /// serves every connection it accepts.
        /// </summary>
        private void ThreadListen(object sender)
        {
            Socket listener = sender as Socket;
            Socket connSock;

            IPEndPoint hostPort = (IPEndPoint)listener.LocalEndPoint;

            BkLogger.Logger.Instance.WriteLog(0, hostPort.Port.ToString() + " Listener thread started ");
            while (bServerRunning)
            {
                // Accept blocks; closing the listener in Stop makes it throw, which ends this
                // loop.
                try
                {
                    connSock = listener.Accept();
                }
                catch (Exception ex)
                {
                    break;
                }

                // Example: a connection on port 3004 gives client_idx 3.
                int client_idx = hostPort.Port - PORT_BASE;
                // The handler serves one socket at a time, so each accepted connection becomes its
                // current socket; the calibration tables are passed in for the handler's
                // first-time load.
                clientHandler[client_idx].SetClient(connSock, mainWindow.VSGCalTable, mainWindow.VSACalTable);

                // Each connection is served on a thread-pool task so the listener can return to
                // Accept at once.
                Task.Factory.StartNew(() => { return ConnectionProc(clientHandler[client_idx]); });

                Thread.Sleep(1);
            }
            BkLogger.Logger.Instance.WriteLog(0, hostPort.Port.ToString() + "Listener thread ended.");
        }

        /// <summary>
        /// Loops until a receive throws or returns nothing, and closes the handler's socket when
        /// the loop ends.
        /// </summary>
        private bool ConnectionProc(BkClientHandler clientHandler)
        {
            bool ret = true;

            BkLogger.Logger.Instance.WriteLog(0, "#" + clientHandler.DevicePort.ToString() + " Client thread started.");

            while (true)
            {
                string receivedMessage = "";
                byte[] RecvBuffer = new byte[MAX_BUFFER];
                try
                {
                    clientHandler.socket.Receive(RecvBuffer);
                }
                catch (Exception ex)
                {
                    BkLogger.Logger.Instance.WriteLog(0, "Receive exception " + clientHandler.DevicePort.ToString() + " : " + ex.Message);
                    ret = false;
                    break;
                }

                // The whole buffer is decoded and the unused zero bytes at its end are trimmed; a
                // zero-byte read, which Receive returns when the peer shuts down, leaves an empty
                // string and ends the loop.
                receivedMessage = Encoding.UTF8.GetString(RecvBuffer);
                receivedMessage = receivedMessage.TrimEnd('\0');

                if (receivedMessage == "")
                {
                    ret = false;
                    break;
                }

                int device_no = clientHandler.GetDevicePortNumber();
                string logPrefix = "From #" + device_no.ToString() + " ";
                BkLogger.Logger.Instance.WriteLog(device_no, logPrefix + receivedMessage);

                // A message needs at least one comma and the text before the first one is the
                // command, so a bare word is logged and ignored; for example CMDRUN,WIFI_TX gives
                // command CMDRUN and type WIFI_TX, and FETCH_ and CMDSTOP must also be followed by
                // a comma.
                int idx = receivedMessage.IndexOf(',');
                if (idx < 0)
                {
                    continue;
                }
                string cmdString = receivedMessage.Substring(0, idx);

                // Commands run synchronously on this connection's task, so a long CMDRUN delays
                // reading this client's next message.
                switch (cmdString)
                {
                    case "CONFIG":
                        clientHandler.ReceiveConfig(receivedMessage);
                        break;

                    case "CMDRUN":
                        {
                            string[] command = receivedMessage.Split(',');
                            if (command.Length < 2)
                            {
                                clientHandler.SendAck("NG");
                                BkLogger.Logger.Instance.WriteLog(device_no, "packet parsing error !" + receivedMessage);
                                break;
                            }
                            string cmd = command[1];
                            clientHandler.CmdType = cmd;
                            clientHandler.Run(cmd);
                        }
                        break;

                    case "FETCH_":
                        clientHandler.SendWlanResult();
                        break;

                    case "CMDSTOP":
                        clientHandler.GenerateStop();
                        break;
                }

                Thread.Sleep(1);
            }

            clientHandler.socket.Close();
            BkLogger.Logger.Instance.WriteLog(0, clientHandler.DevicePort.ToString() + " Client thread stopped.");
            return ret;
        }

        /// <summary>
        /// Closing the listeners makes Accept throw and closing each handler's socket makes its
        /// pending Receive throw, so both kinds of loop end; the shared analyzer session is closed
        /// last.
        /// </summary>
        public void Stop()
        {
            bServerRunning = false;
            for (int x = 0; x < 8; x++)
            {
                if (Listener[x] != null)
                {
                    Listener[x].Close();
                }
                if (clientHandler[x] != null)
                {
                    clientHandler[x].Close();
                }
            }
            BkWlanAnalyzer.Instance.CloseWlanSASession();
        }

        /// <summary>
        /// Writes a timestamped line in yellow, then sets the console color to white rather than
        /// restoring the previous color.
        /// </summary>
        void ConsoleError(string log)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            string log1 = DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss:fff] ") + log;
            Console.WriteLine(log1);
            Console.ForegroundColor = ConsoleColor.White;
        }
    }
}
