/*
 * Drives WIFI_TX runs over station sockets and checks the CONFIG, CMDRUN and FETCH_ answers: field
 * validation, the OFDM and DSSS result layouts, path loss from the station's cal table, the RF
 * switch, fetching after a failed run, keeping the analyzer session, and log files. Any shared
 * setting a test changes, on the form's config, the switch or the analyzer, is restored in
 * finally, because all tests use one running server.
 */
using System;
using System.Globalization;
using mcl_SolidStateSwitch_NET45;
using NationalInstruments.RFmx.InstrMX;
using Xunit;

namespace BkLiteServer.Tests
{
    public class TxTests
    {
        // level 10 dBm and the station's own loss 1.5 dB; flags: power, EVM, mask
        static string Tx(string standard, int frequency, string flags)
        {
            // The TX lines pass waveform none and 0 packets.
            return Server.Config("WIFI_TX", standard, "none", frequency, 10, 1.5, 0, flags);
        }

        static double MeasuredPower(Station station)
        {
            Assert.Equal("OK\n", station.Ask("CMDRUN,WIFI_TX"));
            // The power is the second comma field of the RESULT line, parsed with the invariant
            // culture so the decimal point does not depend on the machine's locale; RESULT,14,...
            // gives 14.
            return double.Parse(station.Ask("FETCH_,").Split(',')[1], CultureInfo.InvariantCulture);
        }

        [Fact]
        public void Config_AnswersOk_OrNamesTheMissingField()
        {
            using (var station = new Station(1))
            {
                Assert.Equal("OK\n", station.Ask(Tx("11AG", 2412, "1,1,1")));
                // A line cut off after the bandwidth is expected to name the averaging count, not
                // the bandwidth.
                Assert.Equal("NG,averaging count is null!\n", station.Ask("CONFIG,WIFI_TX,11AG,20"));
                // an empty field counts as a missing one, and the connection stays usable
                Assert.Equal("NG,averaging count is null!\n", station.Ask("CONFIG,WIFI_TX,11AG,,none,5180,0,1,1,1,0,1,1,1,1,0"));
                // Here the fifteenth field, a 1 in Server.Config's lines, is the empty one; it
                // gets the same answer as the empty fourth field above.
                Assert.Equal("NG,averaging count is null!\n", station.Ask("CONFIG,WIFI_TX,11AG,20,none,5180,0,1,1,1,0,1,1,1,,0"));
                // so does a field that is not a number
                Assert.StartsWith("NG,", station.Ask("CONFIG,WIFI_TX,11AG,abc,none,5180,0,1,1,1,0,1,1,1,1,0"));
                // The station still accepts a complete line after the refusals.
                Assert.Equal("OK\n", station.Ask(Tx("11AG", 2412, "1,1,1")));
            }
        }

        [Fact]
        public void OfdmRun_FetchAnswersPowerEvmAndMaskMargins()
        {
            using (var station = new Station(1))
            {
                Assert.Equal("OK\n", station.Ask(Tx("11AC", 5180, "1,1,1")));
                Assert.Equal("OK\n", station.Ask("CMDRUN,WIFI_TX"));
                // power 10 + 1.5 + 2.5 (VSA cal table, P1 at 5180), EVM, freq and clock error, flatness, IQ offset, MCS,
                // lower margins 3..0, upper margins 0..3
                Assert.Equal("RESULT,14,-45,0,0,2,-60,9,-50,-40,-30,-20,-20,-30,-40,-50,\n", station.Ask("FETCH_,"));
            }
        }

        [Fact]
        public void DsssRun_FetchAnswersRampTimes_WithAndWithoutMask()
        {
            using (var station = new Station(2))
            {
                Assert.Equal("OK\n", station.Ask(Tx("11B", 2412, "1,1,1")));
                Assert.Equal("OK\n", station.Ask("CMDRUN,WIFI_TX"));
                // With the mask flag on, the two fields after the 3 are empty, and the last two
                // hold the ramp times.
                Assert.Equal("RESULT,12.9,0.5,0,0,9999,-60,3,,,-30,-20,-20,-30,2E-07,2E-07,\n", station.Ask("FETCH_,"));

                Assert.Equal("OK\n", station.Ask(Tx("11B", 2412, "1,1,0")));
                Assert.Equal("OK\n", station.Ask("CMDRUN,WIFI_TX"));
                // With the mask off, the same six mask fields read 0 and the other fields stay
                // unchanged.
                Assert.Equal("RESULT,12.9,0.5,0,0,9999,-60,3,0,0,0,0,0,0,2E-07,2E-07,\n", station.Ask("FETCH_,"));
            }
        }

        [Fact]
        public void PathLoss_AddsTheStationsCalTableLoss_ExactInterpolatedOrNone()
        {
            using (var station = new Station(3))
            {
                // P3: 1.5 dB at 2412 MHz, 1.7 dB at 2437 MHz
                station.Ask(Tx("11AG", 2412, "1,0,0"));
                // 10 + 1.5 own loss + 1.5 from the table = 13.0.
                Assert.Equal(13.0, MeasuredPower(station), 6);
                station.Ask(Tx("11AG", 2422, "1,0,0"));
                // 2422 lies 10 of the 25 MHz from 2412 to 2437, so the table gives 1.5 + 0.4 × 0.2
                // = 1.58 and the power 13.08.
                Assert.Equal(13.08, MeasuredPower(station), 6);

                station.Ask(Tx("11AG", 3500, "1,0,0"));
                // 3500 has no table entry, so only the own loss is added: 10 + 1.5 = 11.5.
                Assert.Equal(11.5, MeasuredPower(station), 6);
                Assert.Contains("#3 cannot find loss (3500) in loss table.", Server.Log(3));

                // With UseSwitch off no table loss is expected, even at 2412, where the table has
                // one.
                Server.Form.config.UseSwitch = false;
                try
                {
                    station.Ask(Tx("11AG", 2412, "1,0,0"));
                    Assert.Equal(11.5, MeasuredPower(station), 6);
                }
                finally
                {
                    Server.Form.config.UseSwitch = true;
                }
            }
        }

        [Fact]
        public void Run_SetsTheSwitchToTheStationsPort_AndFreesTheInstrumentWhenTheSwitchFails()
        {
            // Port 1 first, so that the port 8 expected at the end can only come from station 5's
            // run.
            Server.Form.SetSwitch(1);
            using (var station = new Station(5))
            {
                station.Ask(Tx("11AG", 2412, "1,0,0"));
                Assert.Equal("OK\n", station.Ask("CMDRUN,WIFI_TX"));

                // a switch that does not answer: both runs fail, and neither keeps the instrument
                SolidStateSwitch connected = Server.Form.RFSwitch;
                // A new SolidStateSwitch was never connected, and SetPort throws until Connect has
                // been called, so any run that sets the switch fails.
                Server.Form.RFSwitch = new SolidStateSwitch();
                try
                {
                    Assert.StartsWith("NG,", station.Ask("CMDRUN,WIFI_TX"));
                    // The RX run must fail the same way.
                    station.Ask(Server.Config("WIFI_RX", "11AG", "any.txt", 5180, -50, 2, 1, "0,0,0"));
                    Assert.StartsWith("NG,", station.Ask("CMDRUN,WIFI_RX"));
                }
                finally
                {
                    // The connected switch is put back even if an assertion fails, since the form
                    // and its switch are shared by all tests.
                    Server.Form.RFSwitch = connected;
                }
                station.Ask(Tx("11AG", 2412, "1,0,0"));
                // OK here shows that the failed runs left the instrument free.
                Assert.Equal("OK\n", station.Ask("CMDRUN,WIFI_TX"));
            }
            Assert.Equal(8, Server.Form.RFSwitch.Port);
        }

        [Fact]
        public void Fetch_AnswersNG_BeforeAnyRun_AndAfterAFailedRun()
        {
            using (var station = new Station(4))
            {
                Assert.Equal("OK\n", station.Ask(Tx("11AG", 2412, "1,1,1")));
                // No run has been made on this station yet, so FETCH_ is expected to answer a bare
                // NG.
                Assert.Equal("NG\n", station.Ask("FETCH_,"));
                Assert.Equal("OK\n", station.Ask("CMDRUN,WIFI_TX"));

                // An empty resource name makes the next run fail while connecting.
                BkWlanAnalyzer.Instance.SetConfig("", false);
                try
                {
                    Assert.Equal("NG,device initializing error! : ResourceName is null!\n", station.Ask("CMDRUN,WIFI_TX"));
                    // The earlier successful run does not count for FETCH_ after the failed one.
                    Assert.Equal("NG\n", station.Ask("FETCH_,"));
                }
                finally
                {
                    BkWlanAnalyzer.Instance.SetConfig("VST1", true);
                }
            }
        }

        [Fact]
        public void KeepConnection_ReusesTheSessionUntilARunFails()
        {
            // With KeepConnection on, the analyzer is expected to be connected already when the
            // form loaded.
            Assert.True(Server.ConnectedAtStart);
            using (var station = new Station(6))
            {
                station.Ask(Tx("11AG", 2412, "1,1,1"));
                Assert.Equal("OK\n", station.Ask("CMDRUN,WIFI_TX"));
                // instrSession is read by reflection to compare the session object across runs.
                var session = (RFmxInstrMX)Server.Field(BkWlanAnalyzer.Instance, "instrSession");
                Assert.Equal("OK\n", station.Ask("CMDRUN,WIFI_TX"));
                // The same object after a second run shows the session was kept, not opened again.
                Assert.Same(session, Server.Field(BkWlanAnalyzer.Instance, "instrSession"));

                // the device drops the session: the run fails and closes it, the next one connects again
                session.Close();
                // A closed RFmxInstrMX throws from GetWlanSignalConfiguration, so the run fails;
                // the expected NG starts with the station number and the run's name.
                Assert.StartsWith("NG,#6 WlanRun _TX>> ", station.Ask("CMDRUN,WIFI_TX"));
                Assert.False(BkWlanAnalyzer.Instance.GetConnected());
                Assert.Equal("OK\n", station.Ask("CMDRUN,WIFI_TX"));
                Assert.True(BkWlanAnalyzer.Instance.GetConnected());

                // With false as the second argument, a run still succeeds but is expected to leave
                // the analyzer disconnected.
                BkWlanAnalyzer.Instance.SetConfig("VST1", false);
                try
                {
                    Assert.Equal("OK\n", station.Ask("CMDRUN,WIFI_TX"));
                    Assert.False(BkWlanAnalyzer.Instance.GetConnected());
                }
                finally
                {
                    BkWlanAnalyzer.Instance.SetConfig("VST1", true);
                }
            }
        }

        [Fact]
        public void SaveLogToFile_WritesTheStationsLinesToItsLogAndTheCommonOne()
        {
            using (var station = new Station(7))
            {
                // A loss of 7.25 tells this line apart from other tests' lines in the same hourly
                // files.
                station.Ask(Server.Config("WIFI_TX", "11AG", "none", 2412, 10, 7.25, 0, "1,0,0"));
                Assert.Contains("#7 loss = 7.25", Server.Log(7));
                // Log(0) reads the common log, which is expected to hold the station's line too.
                Assert.Contains("#7 loss = 7.25", Server.Log(0));

                // With SaveLogToFile off, a CONFIG with a new loss must reach neither file.
                Server.Form.config.SaveLogToFile = false;
                try
                {
                    station.Ask(Server.Config("WIFI_TX", "11AG", "none", 2412, 10, 8.25, 0, "1,0,0"));
                    Assert.DoesNotContain("loss = 8.25", Server.Log(7));
                    Assert.DoesNotContain("loss = 8.25", Server.Log(0));
                }
                finally
                {
                    Server.Form.config.SaveLogToFile = true;
                }
            }
        }
    }
}
