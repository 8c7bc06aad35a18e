/*
 * Starts one MainForm on its own STA thread for the whole run and gives the tests ways to reach
 * it: reading port labels on the UI thread, polling for conditions, reading private fields and log
 * files, and building CONFIG lines. Station wraps one TCP connection to port 3000 plus the station
 * number and reads answers up to the newline. The two assembly attributes run the tests one after
 * another and put the start test last, because every test shares the one server, its fixed ports
 * and its config, and the start test closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BkLiteServer;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("BkLiteServer.Tests.StartTestsLast", "BkLiteServer.Tests")]

namespace BkLiteServer.Tests
{
    // the start test closes the window, so it runs after all the others
    public class StartTestsLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            // OrderBy on a bool puts false before true, so collections whose name contains
            // StartTests go last; OrderBy is stable, so the rest keep their order.
            return testCollections.OrderBy(c => c.DisplayName.Contains(nameof(StartTests)));
        }
    }

    // the program as Program.Main joins it, started once for the whole run since its ports are fixed
    public static class Server
    {
        /// <summary>
        /// Lazy runs Start once, on the first use of Form, and hands every later caller the same
        /// form.
        /// </summary>
        static readonly Lazy<MainForm> started = new Lazy<MainForm>(Start);
        /// <summary>
        /// Kept so that the start test can join the UI thread after closing the window.
        /// </summary>
        public static Thread UiThread;
        /// <summary>
        /// Captured in the form's Load handler, before any station connects.
        /// </summary>
        public static bool ConnectedAtStart;

        public static MainForm Form
        {
            get { return started.Value; }
        }

        static MainForm Start()
        {
            MainForm form = null;
            var loaded = new ManualResetEventSlim();
            UiThread = new Thread(() =>
            {
                form = new MainForm();
                // The settings are made before Application.Run, so they are in place when Load
                // fires.
                form.config.WaitingTimeout = 2;
                form.config.UseSwitch = true;
                form.config.SaveLogToFile = true;
                form.config.KeepConnection = true;
                form.config.AnalyzerResourceName = "VST1";
                form.config.GeneratorResourceName = "VST1";
                // Start does not return until Load signals the waiting test thread.
                form.Load += (s, e) => { ConnectedAtStart = BkWlanAnalyzer.Instance.GetConnected(); loaded.Set(); };
                Application.Run(form);
            });
            // Windows Forms needs a single-threaded apartment; as a background thread it does not
            // keep the test process alive.
            UiThread.SetApartmentState(ApartmentState.STA);
            UiThread.IsBackground = true;
            UiThread.Start();
            // If Load has not fired within 30 s the run fails here instead of hanging.
            Assert.True(loaded.Wait(30000), "the window did not start");
            return form;
        }

        public static string Label(int port)
        {
            // Controls belong to the UI thread, so the label is read through Invoke; Find searches
            // nested controls, and [0] throws when no label of that number exists.
            return (string)Form.Invoke(new Func<string>(() => Form.Controls.Find("lblPort" + port, true)[0].Text));
        }

        // waits for a condition that another thread brings about
        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            // The condition is tried before each 20 ms sleep; with the default it keeps trying
            // until waited passes 5000, about 5 s, and a true result at any try returns at once.
            for (int waited = 0; !condition(); waited += 20)
            {
                if (waited > milliseconds)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        public static object Field(object owner, string name)
        {
            // Only non-public instance fields are looked up; an unknown name makes GetField return
            // null, so the call throws.
            return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        // the logger's own Windows-style path: 0 the common log, 1-8 a station's
        public static string Log(int station)
        {
            // For station 3 the name ends in -HH_3.log for the current hour, and station 0 has no
            // suffix; a file not yet written reads as an empty string.
            string path = Environment.CurrentDirectory + @"\Logs" + "\\" + DateTime.Now.ToString("yyyyMMdd-HH") + (station > 0 ? "_" + station : "") + ".log";
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static string Config(string type, string standard, string waveform, int frequency, double level, double loss, int packets, string flags)
        {
            // Fields in order: type, standard, the fixed 20, waveform, frequency, level, loss, 1,
            // 1, packets, the three comma-joined flags, 1, 0.
            return string.Format("CONFIG,{0},{1},20,{2},{3},{4},{5},1,1,{6},{7},1,0", type, standard, waveform, frequency, level, loss, packets, flags);
        }
    }

    // a test station: one message at a time, each answered before the next
    public sealed class Station : IDisposable
    {
        readonly TcpClient client;

        public Station(int number)
        {
            Assert.NotNull(Server.Form);
            // Station n connects to local port 3000 + n; ReceiveTimeout stops a read from blocking
            // more than 30 s.
            client = new TcpClient("127.0.0.1", 3000 + number);
            client.ReceiveTimeout = 30000;
        }

        public void Send(string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            // The message goes out without a newline; only answers are read up to one.
            client.GetStream().Write(data, 0, data.Length);
        }

        public string Receive()
        {
            var answer = new List<byte>();
            int b;
            // Bytes are read one at a time up to and including the first newline, or until the
            // server closes; decoding after the loop keeps multi-byte UTF-8 characters, like those
            // in the NG file message, whole.
            while ((b = client.GetStream().ReadByte()) >= 0)
            {
                answer.Add((byte)b);
                if (b == '\n')
                {
                    break;
                }
            }
            return Encoding.UTF8.GetString(answer.ToArray());
        }

        public bool HasAnswer
        {
            // True only when answer bytes have arrived and have not been read yet.
            get { return client.Available > 0; }
        }

        public string Ask(string message)
        {
            Send(message);
            return Receive();
        }

        // waits until the server has closed its side, so that the next station on this port is not read by the old handler thread
        public void Dispose()
        {
            // An IOException, such as a reset or the 30 s read timeout, ends the wait, and the
            // socket is closed anyway.
            try
            {
                // Shutting down the send side tells the server no more messages come; the loop
                // then reads until the server closes its side and Read returns 0.
                client.Client.Shutdown(SocketShutdown.Send);
                while (client.GetStream().Read(new byte[256], 0, 256) > 0)
                {
                }
            }
            catch (IOException)
            {
            }
            client.Close();
        }
    }
}
