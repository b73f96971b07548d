/*
 * Tests the timing inputs. MT1 lines arrive over TCP, a Timy is assigned through the search window
 * and then fed a finish and sent results, and raw Timy lines are handled directly to check clock
 * sync and duplicate frames. Each test loads a run of Alice against Bob in a fresh data folder. It
 * calls private reader and handler methods by reflection where the licence check would stop the
 * usual path. Loopback listeners on fixed ports act as the devices: the test listens on 4448 for
 * the MT1 reader, and LoopbackTimy accepts the program's connection on 14449, sends lines and
 * collects replies.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class TimingInputTests
{
    /// <summary>
    /// These two competitors are shared by every test in the class, both in category Pro.
    /// </summary>
    private static readonly Competitor Alice = new() { Number = "7", Name = "Alice", Category = "Pro" };
    private static readonly Competitor Bob = new() { Number = "9", Name = "Bob", Category = "Pro" };

    [Fact]
    public void Mt1TcpLinesReachTheMappedLaneAndTheTraceWindow()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        var listener = new TcpListener(IPAddress.Loopback, 4448);
        listener.Start();
        var cts = new CancellationTokenSource();
        try
        {
            // Reading Handle creates the window handle without showing the window; Invoke and
            // BeginInvoke calls made from the reader task need it.
            _ = main.Handle;
            main.LoadRun(new RunPair { RunNo = 1, Round = "Qualification", Lane1 = Alice, Lane2 = Bob });
            // The trace window opens before the connection, which the locked licence refuses.
            Ui.Answer("No");
            // The filter passes only sources that contain MT1, in any case.
            main.OpenTimingTrace(main, "Test MT1", (source, _) => source.Contains("MT1", StringComparison.OrdinalIgnoreCase));
            var trace = Application.OpenForms.OfType<TimingTraceForm>().Single();
            Ui.Pump(() => trace.Visible);

            // Past the licence check, as ConnectEnabledAsync starts the reader.
            var reader = Task.Run(() => (Task)Ui.Call(main, "ReadMt1TcpAsync", cts.Token)!);
            using var connector = listener.AcceptTcpClient();
            // The line carries channel C1 and a time whose four fractional digits are
            // ten-thousandths of a second.
            var line = Encoding.ASCII.GetBytes("0001 C1 12:00:09.1234 00\r\n");
            connector.GetStream().Write(line, 0, line.Length);

            var lane1 = Ui.Get<LaneState>(main, "_lane1");
            Ui.Pump(() => lane1.FinishTime is not null);
            // 0.1234 s is 1,234,000 ticks, added to 12:00:09.
            Assert.Equal(new TimeSpan(0, 12, 0, 9).Add(TimeSpan.FromTicks(1234000)), lane1.FinishTime);
            // Lane 2 stays empty, so C1 reached only lane 1.
            Assert.Null(Ui.Get<LaneState>(main, "_lane2").FinishTime);
            Assert.Contains("0001 C1 12:00:09.1234", Ui.Get<RichTextBox>(trace, "_trace").Text);

            cts.Cancel();
            // Cancelling ends the reader; Wait pumps until the task completes and rethrows any
            // exception it raised.
            Ui.Wait(reader);
        }
        finally
        {
            cts.Cancel();
            listener.Stop();
            Ui.Close(main);
        }
    }

    [Fact]
    public void NativeTimyUsbIsFoundAssignedFedToTimer1AndGetsTheResultsBack()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        var timy = new LoopbackTimy(14449);
        try
        {
            _ = main.Handle;
            // The first step acts only once the grid's first row reads USB #1 and then assigns
            // that device to Timy 1. The confirmation gets OK, and the search window, seen again,
            // is closed.
            var captions = Ui.Modal(
                form => form is TimySearchForm && Ui.Get<DataGridView>(form, "_grid").Rows[0].Cells[1].Value as string == "USB #1" && Ui.Press(form, "Attribuer a Timy 1"),
                form => Ui.Press(form, "OK"),
                form => Ui.Press(form, "Fermer"));
            main.OpenTimySearch(main);
            Assert.Equal(["Search for Timy", "Timy attribue", "Search for Timy"], captions);
            // The assignment selects the device in the port list and ticks the Timy as enabled.
            Assert.Equal("USB #1 Timy3", main.TimyPort.SelectedItem);
            Assert.True(main.TimyEnabled.Checked);

            // Past the licence check, as ConnectEnabledAsync opens a native assignment.
            Ui.Get<Dictionary<int, int>>(main, "_nativeTimyAssignments")[1] = 1;
            Ui.Call(main, "OpenNativeTimyUsb");
            main.LoadRun(new RunPair { RunNo = 1, Round = "Qualification", Lane1 = Alice, Lane2 = Bob });
            Ui.Call(main, "CallCurrentRunToStart");
            // The start sequence is awaited while pumping, so lane 1 has a green time before the
            // finish is built.
            Ui.Wait((Task)Ui.Call(main, "RunTreeSequenceAsync", false)!);
            var lane1 = Ui.Get<LaneState>(main, "_lane1");
            var finish = lane1.GreenTime!.Value.Add(TimeSpan.FromSeconds(9));
            // The finish is green plus 9 s, sent with a lowercase c1, and the total must still
            // come out at 9.000.
            timy.Send($"0002 c1 {finish:hh\\:mm\\:ss\\.ffff} 00");
            Ui.Pump(() => lane1.FinishTime is not null);
            Assert.Equal(9.0, lane1.Total!.Value, 3);

            main.SendResultsToTimy.Checked = true;
            Ui.Answer("No");
            Ui.Call(main, "ValidateRun");
            // Waits until Bob's line has arrived. Lines in the summary are separated by carriage
            // returns.
            var summary = timy.Receive("L2 #9 Bob");
            Assert.Contains("PELDEVIK DRAG RACING\rRUN 1\rL1 #7 Alice", summary);
            Assert.Contains("TOTAL 9.000", summary);
        }
        finally
        {
            Ui.Close(main);
            timy.Dispose();
        }
    }

    [Fact]
    public void TimyComClockSynchronisesAndARepeatedFrameCountsOnce()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            main.LoadRun(new RunPair { RunNo = 1, Round = "Qualification", Lane1 = Alice, Lane2 = Bob });
            var parsed = 0;
            main.TimingFrameReceived += (source, _, _) => parsed += source.Contains("PARSE OK") ? 1 : 0;
            // The timestamp is 2 s ahead of this computer's clock, which is where the offset
            // checked below comes from.
            var line = "0003 C1 " + DateTime.Now.TimeOfDay.Add(TimeSpan.FromSeconds(2)).ToString(@"hh\:mm\:ss\.ffff") + " 00";

            Ui.Call(main, "HandleRawLine", line, "Timy");
            // The same line is handled twice, but only one frame is reported as parsed.
            Ui.Call(main, "HandleRawLine", line, "Timy");

            var offset = Ui.Get<TimeSpan?>(main, "_timyClockOffset");
            Assert.InRange(offset!.Value.TotalSeconds, 1.5, 2.5);
            Assert.Equal(1, parsed);
            Assert.NotNull(Ui.Get<LaneState>(main, "_lane1").FinishTime);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    /// <summary>
    /// The Timy behind the USB stand-in: it listens where the stand-in connects.
    /// </summary>
    private sealed class LoopbackTimy : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly StringBuilder _received = new();
        /// <summary>
        /// Holds the latest accepted connection; Send writes to it, so it works only after the
        /// program has connected.
        /// </summary>
        private TcpClient? _client;

        public LoopbackTimy(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Gives each accepted client its own reading thread. Stop makes AcceptTcpClient throw,
        /// which ends the loop.
        /// </summary>
        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    _client = client;
                    new Thread(() => Read(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
        }

        /// <summary>
        /// Appends ASCII text under the lock until the stream closes or fails.
        /// </summary>
        private void Read(TcpClient client)
        {
            var buffer = new byte[1024];
            try
            {
                int read;
                while ((read = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    lock (_received) _received.Append(Encoding.ASCII.GetString(buffer, 0, read));
            }
            catch (Exception) { }
        }

        public void Send(string line)
        {
            var bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            _client!.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Pumps until the text received so far contains until, then returns all of it.
        /// </summary>
        public string Receive(string until)
        {
            Ui.Pump(() => { lock (_received) return _received.ToString().Contains(until); });
            lock (_received) return _received.ToString();
        }

        public void Dispose()
        {
            _listener.Stop();
            _client?.Close();
        }
    }
}
