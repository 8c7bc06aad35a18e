/*
 * Drives the WIFI_RX path end to end over station sockets: each test writes a waveform text file,
 * sends CONFIG and CMDRUN, and checks the answer, the port label and whether the generator and the
 * shared semaphore are free again. Timings rest on NIRfsg, which counts a finite generation as
 * complete once samples × repeat count / IQ rate seconds have passed and an infinite one never.
 * The waveform sizes and packet counts are chosen against the 2 s WaitingTimeout that Server sets.
 * Shared settings a test changes are restored in finally, since all tests use one running server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using NationalInstruments.ModularInstruments.NIRfsg;
using Xunit;

namespace BkLiteServer.Tests
{
    public class RxTests
    {
        // the folder the generator reads, by the code's own expression
        static readonly string WaveformDir = Path.GetFullPath(Environment.CurrentDirectory + "\\waveform");

        // line 1 the IQ rate (1 kHz), line 2 the sample count, then I and Q one a line: sample n is (n, -n)
        static string Waveform(string name, int samples)
        {
            // For 3 samples the text is 1000, 3, 1, -1, 2, -2, 3, -3, one value a line.
            var text = new StringBuilder("1000\n" + samples + "\n");
            for (int i = 1; i <= samples; i++)
            {
                text.Append(i + "\n" + -i + "\n");
            }
            // File.WriteAllText does not create folders, so the folder is made first; a name such
            // as ../outside.txt resolves through Path.Combine to the folder's parent, which the
            // missing-waveform test uses.
            Directory.CreateDirectory(WaveformDir);
            File.WriteAllText(Path.Combine(WaveformDir, name), text.ToString());
            return name;
        }

        // power -50 dBm, the station's own loss 2 dB
        static string Rx(string waveform, int packets)
        {
            // Server.Config spreads the flags over three fields, giving a sixteen-field CONFIG
            // line; the continuous tests pass -1 packets.
            return Server.Config("WIFI_RX", "11AG", waveform, 5180, -50, 2, packets, "0,0,0");
        }

        static bool InstrumentFree()
        {
            // The semaphore is probed with a zero timeout so the check never blocks, and it is not
            // touched at all when the generator reports itself occupied.
            if (BkSignalGenerator.Instance.GetOccupied() || !MainForm.semaphore.WaitOne(0))
            {
                return false;
            }
            // A successful WaitOne took a slot, so it is given back at once; otherwise the probe
            // itself would leave the instrument held for later tests.
            MainForm.semaphore.Release();
            return true;
        }

        [Fact]
        public void Config_AnswersOk_OrNamesTheMissingField()
        {
            using (var station = new Station(1))
            {
                // any.txt is never written, yet CONFIG is expected to answer OK, so the file is
                // not needed before CMDRUN.
                Assert.Equal("OK\n", station.Ask(Rx("any.txt", 1)));
                // A line cut off after the bandwidth field is expected to be refused with the
                // bandwidth message.
                Assert.Equal("NG,bandwidth is null!\n", station.Ask("CONFIG,WIFI_RX,11AG,20"));
                // an empty centre frequency counts as missing, and the connection stays usable
                Assert.Equal("NG,bandwidth is null!\n", station.Ask("CONFIG,WIFI_RX,11AG,20,wave.txt,,-50,2,1,1,5,0,0,0,1,0"));
                // so does a field that is not a number
                Assert.StartsWith("NG,", station.Ask("CONFIG,WIFI_RX,11AG,20,wave.txt,abc,-50,2,1,1,5,0,0,0,1,0"));
                // After three refusals the same connection must still accept a complete line.
                Assert.Equal("OK\n", station.Ask(Rx("any.txt", 1)));
            }
        }

        [Fact]
        public void Run_PlaysTheWaveformPacketCountTimes_ThenFreesTheInstrument()
        {
            using (var station = new Station(2))
            {
                // 100 samples and 5 packets give 100 × 5 / 1000 = 0.5 s before NIRfsg reports
                // Complete.
                Assert.Equal("OK\n", station.Ask(Rx(Waveform("finite.txt", 100), 5)));
                var clock = Stopwatch.StartNew();
                // Ask blocks until the answer, so the elapsed time below covers the playback only
                // if OK is sent after the generation completes.
                Assert.Equal("OK\n", station.Ask("CMDRUN,WIFI_RX"));
                // 100 samples at 1 kHz, 5 times
                Assert.True(clock.ElapsedMilliseconds >= 500);
                // Once OK has arrived, neither the occupied flag nor the semaphore may still be
                // held.
                Assert.True(InstrumentFree());
            }
        }

        [Fact]
        public void Run_AnswersNG_ForAMissingWaveformOrOneOutsideTheFolder()
        {
            // The outside file is written one level above the folder so that it exists: an NG for
            // it then comes from where it is, not from its absence.
            Waveform("../outside.txt", 10);
            using (var station = new Station(2))
            {
                foreach (string name in new[] { "missing.txt", "../outside.txt" })
                {
                    // The CONFIG answer is not checked; only the CMDRUN answer matters here.
                    station.Ask(Rx(name, 1));
                    // The expected NG repeats the name as sent, ../ included, followed by the
                    // server's fixed message.
                    Assert.Equal("NG," + name + " 파일을 찾을 수 없습니다.\n", station.Ask("CMDRUN,WIFI_RX"));
                    // A refused run must still release the instrument.
                    Assert.True(InstrumentFree());
                }
            }
        }

        [Fact]
        public void ContinuousRun_KeepsPlayingUntilCmdStop()
        {
            using (var station = new Station(3))
            {
                // A packet count of -1 is expected to make the repeat count infinite.
                station.Ask(Rx(Waveform("loop.txt", 100), -1));
                Assert.Equal("OK\n", station.Ask("CMDRUN,WIFI_RX"));
                // Unlike a finite run, the OK comes back while the instrument stays held.
                Assert.False(InstrumentFree());
                Assert.Equal("Run..", Server.Label(3));
                // frequency, power + own loss + VSG cal table (P3 at 5180 MHz: 3.0 dB), the file's IQ rate
                var generator = (NIRfsg)Server.Field(BkSignalGenerator.Instance, "_rfsgSession");
                Assert.Equal(5180e6, generator.RF.Frequency);
                // -50 + 2 + 3.0 = -45.0, compared to six decimal places.
                Assert.Equal(-45.0, generator.RF.PowerLevel, 6);
                Assert.Equal(1000.0, generator.Arb.IQRate);
                // every IQ pair of the file, from the first to the last
                Assert.Equal(new[] { 1.0, -1.0, 100.0, -100.0 }, new[] { generator.Arb.IData[0], generator.Arb.QData[0], generator.Arb.IData[99], generator.Arb.QData[99] });
                // NIRfsg returns InProgress whenever the repeat count is not finite, however much
                // time has passed.
                Assert.Equal(RfsgGenerationStatus.InProgress, generator.CheckGenerationStatus());

                Assert.Equal("OK\n", station.Ask("CMDSTOP,"));
                // Output off and the instrument free are checked right after the OK, so both must
                // hold by the time CMDSTOP is answered.
                Assert.False(generator.RF.OutputEnabled);
                Assert.True(InstrumentFree());
                // The label is polled because it may change only after the answer is sent.
                Assert.True(Server.Until(() => Server.Label(3) == "Ready"));
            }
        }

        [Fact]
        public void ContinuousRun_WithoutCmdStop_RxTimerFreesTheInstrument()
        {
            using (var station = new Station(4))
            {
                // No CMDSTOP is sent in this test.
                station.Ask(Rx(Waveform("loop.txt", 100), -1));
                Assert.Equal("OK\n", station.Ask("CMDRUN,WIFI_RX"));
                Assert.False(InstrumentFree());
                // WaitingTimeout is 2 s in the tests
                Assert.True(Server.Until(InstrumentFree));
                Assert.True(Server.Until(() => Server.Label(4) == "Ready"));
            }
        }

        [Fact]
        public void Sharing_ASecondStationTimesOut_WhileTheInstrumentStaysBusy()
        {
            using (var player = new Station(5))
            using (var other = new Station(6))
            {
                // 1000 samples at 1 kHz, 4 times: longer than WaitingTimeout
                player.Ask(Rx(Waveform("long.txt", 1000), 4));
                // The second station gets a TX line with only the power flag set.
                other.Ask(Server.Config("WIFI_TX", "11AG", "none", 2412, 10, 1, 0, "1,0,0"));
                // Send instead of Ask leaves the player's OK unread while the other station runs.
                player.Send("CMDRUN,WIFI_RX");
                // Waiting for the occupied flag makes sure the player holds the instrument before
                // the other run is asked for.
                Assert.True(Server.Until(BkSignalGenerator.Instance.GetOccupied));

                // 1000 × 4 / 1000 = 4 s of playback outlasts the 2 s wait, so the other station is
                // expected to give up with this NG.
                Assert.Equal("NG,waiting timeout !\n", other.Ask("CMDRUN,WIFI_TX"));
                Assert.True(Server.Until(() => Server.Label(6) == "Ready"));
                // The player's OK, sent after its playback ends, is read only now.
                Assert.Equal("OK\n", player.Receive());
            }
        }

        [Fact]
        public void UseDualPort_TxRunsBesideAContinuousRx_ElseItWaitsForCmdStop()
        {
            using (var player = new Station(7))
            using (var other = new Station(8))
            {
                player.Ask(Rx(Waveform("loop.txt", 100), -1));
                other.Ask(Server.Config("WIFI_TX", "11AG", "none", 2412, 10, 1, 0, "1,0,0"));

                // config belongs to the one running server, so the change is undone in finally
                // even if an assertion fails.
                Server.Form.config.UseDualPort = true;
                try
                {
                    Assert.Equal("OK\n", player.Ask("CMDRUN,WIFI_RX"));
                    // With UseDualPort on, the TX run is expected to answer OK while the
                    // continuous RX still plays.
                    Assert.Equal("OK\n", other.Ask("CMDRUN,WIFI_TX"));
                    Assert.Equal("OK\n", player.Ask("CMDSTOP,"));
                }
                finally
                {
                    Server.Form.config.UseDualPort = false;
                }

                // From here UseDualPort is off, so the same TX run must wait for the RX to stop.
                Assert.Equal("OK\n", player.Ask("CMDRUN,WIFI_RX"));
                // Send, because the answer is expected only after CMDSTOP.
                other.Send("CMDRUN,WIFI_TX");
                Assert.True(Server.Until(() => Server.Label(8) == "Waiting.."));
                // While the label shows it waiting, nothing has arrived on the other station yet.
                Assert.False(other.HasAnswer);
                Assert.Equal("OK\n", player.Ask("CMDSTOP,"));
                // The waiting TX run answers once CMDSTOP has freed the instrument.
                Assert.Equal("OK\n", other.Receive());
                Assert.True(Server.Until(() => Server.Label(8) == "Ready"));
            }
        }
    }
}
