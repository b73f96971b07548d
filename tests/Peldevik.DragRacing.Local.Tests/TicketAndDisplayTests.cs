/*
 * Tests ticket printing and the display panel. Two loopback listeners act as lane printers.
 * Validating a run sends one ticket per lane whose printer is set, or, with combined tickets on,
 * the chosen number of combined copies to lane 1's printer. The display test maps display lines to
 * sources and alignments, compares the THCOM08 frames built from them with exact strings, and then
 * checks that a missing serial port leaves no port open.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Peldevik.DragRacing.Local.Tests;

[Collection("UI")]
public sealed class TicketAndDisplayTests
{
    [Fact]
    public void RunValidSendsEachLanesTicketOrTheCombinedCopies()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        using var printer1 = new LoopbackPrinter();
        using var printer2 = new LoopbackPrinter();
        try
        {
            main.TicketPrinterLane1Ip.Text = "127.0.0.1";
            main.TicketPrinterLane1Port.Text = printer1.Port.ToString();
            main.TicketPrinterLane2Ip.Text = "127.0.0.1";
            main.TicketPrinterLane2Port.Text = printer2.Port.ToString();
            // Each printer keeps every ticket it has received, so the counts below are cumulative
            // across validations.
            Validate(main, "2 ticket(s) envoye(s).");
            Assert.Contains("NUMERO 7", printer1.Tickets(1).Single());
            Assert.Contains("NUMERO 9", printer2.Tickets(1).Single());
            // ESC @ is the ESC/POS initialise command, and it opens the ticket.
            Assert.StartsWith("\u001b@", printer1.Tickets(1).Single());

            main.TicketPrinterLane2Ip.Text = "";
            // With lane 2's IP cleared, only lane 1 prints, and the message names the missing
            // printer; printer 1 now holds 2 tickets.
            Validate(main, "1 ticket(s) envoye(s).\n\nLane 2: IP imprimante non configuree.");
            Assert.Equal(2, printer1.Tickets(2).Count);

            main.CombineLaneTickets.Checked = true;
            main.CombinedTicketCopies.Value = 3;
            Validate(main, "3 ticket(s) regroupant les deux lanes envoye(s).");
            // Waiting for 5 tickets means the 2 earlier ones plus 3 copies; skipping the first 2
            // leaves only the combined ones. Printer 2 still holds its single ticket.
            var combined = printer1.Tickets(5).Skip(2).ToList();
            Assert.Equal(3, combined.Count);
            Assert.All(combined, ticket => Assert.Contains("7", ticket));
            Assert.Single(printer2.Tickets(1));

            var captions = Ui.Answer("OK");
            // The test print adds a sixth ticket and shows a box captioned Test imprimante.
            main.TestTicketPrinter(1);
            Assert.Equal(["Test imprimante"], captions);
            Assert.Equal(6, printer1.Tickets(6).Count);
        }
        finally
        {
            Ui.Close(main);
        }
    }

    [Fact]
    public void DisplayLinesGiveTheThcom08FramesAndAMissingPortLeavesThePanelClosed()
    {
        Ui.NewDataFolder();
        var main = Ui.NewMainForm();
        try
        {
            main.LoadRun(new RunPair { RunNo = 3, Round = "Qualification", Lane1 = new Competitor { Number = "7", Name = "Hélène Brûlé" }, Lane2 = new Competitor { Number = "9", Name = "Bob" } });
            // Arms an answer for the audit-reason dialog before manual results are applied.
            Ui.Modal(Ui.AuditReason("Saisie manuelle"));
            main.ApplyManualResults("OK", 0, 0.05, 6.1, 9.8, "OK", 0, 0.06, 6.2, 10.2);
            main.DisplayLines[0].Source = "Nom Lane 1";
            main.DisplayLines[1].Source = "Arrivee Lane 1";
            main.DisplayLines[1].Alignment = "Droite";
            main.DisplayLines[2].Source = "Run actuel";
            main.DisplayLines[2].Alignment = "Centre";
            main.DisplayLines[3].Source = "Vainqueur";

            var frames = main.DisplayLines.Take(5).Select(line => Thcom08Protocol.BuildFrame(line.Line, 3,
                (string)Ui.Call(main, "FormatDisplayText", (string)Ui.Call(main, "GetDisplayValue", line.Source)!, line.Alignment)!));
            Assert.Equal(["\u000213Helene B\n", "\u000223FIN 9.80\n", "\u000233 RUN 3  \n", "\u000243WIN L1  \n", "\u000253        \n"], frames);

            // Opening a port name that does not exist fails: the box is answered and
            // _displaySerial stays null.
            main.DisplayPort.Items.Add("/dev/ttyNOPANEL");
            main.DisplayPort.SelectedItem = "/dev/ttyNOPANEL";
            var captions = Ui.Answer("OK");
            main.OpenDisplayPanel();
            Assert.Equal(["Panneau d'affichage"], captions);
            Assert.Null(Ui.Get<System.IO.Ports.SerialPort?>(main, "_displaySerial"));
        }
        finally
        {
            Ui.Close(main);
        }
    }


    /// <summary>
    /// Loads a fresh Alice-against-Bob run, answers Yes to the first modal window, and then
    /// captures the text of the next box that has a message before pressing OK. ValidateRun runs on
    /// this thread while the timer answers both windows.
    /// </summary>
    private static void Validate(MainForm main, string expected)
    {
        main.LoadRun(new RunPair { RunNo = 1, Round = "Qualification", Lane1 = new Competitor { Number = "7", Name = "Alice" }, Lane2 = new Competitor { Number = "9", Name = "Bob" } });
        var message = "";
        Ui.Modal(form => Ui.Press(form, "Yes"), form => (message = Ui.MessageText(form)) != "" && Ui.Press(form, "OK"));
        Ui.Call(main, "ValidateRun");
        Assert.Equal(expected, message);
    }

    /// <summary>
    /// An ESC/POS printer on a loopback port: each connection is one ticket.
    /// </summary>
    private sealed class LoopbackPrinter : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Port reads back.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly List<string> _tickets = [];

        public LoopbackPrinter()
        {
            _listener.Start();
            // The background thread takes one connection at a time, reads it until the client
            // closes, and stores it as one ticket in code page 858. Stop makes AcceptTcpClient
            // throw, which ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using var client = _listener.AcceptTcpClient();
                        using var stream = new MemoryStream();
                        client.GetStream().CopyTo(stream);
                        lock (_tickets) _tickets.Add(Encoding.GetEncoding(858).GetString(stream.ToArray()));
                    }
                }
                catch (SocketException) { }
            }) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Pumps the UI until at least count tickets have arrived, then returns a copy of all of
        /// them.
        /// </summary>
        public List<string> Tickets(int count)
        {
            Ui.Pump(() => { lock (_tickets) return _tickets.Count >= count; });
            lock (_tickets) return _tickets.ToList();
        }

        public void Dispose() => _listener.Stop();
    }
}
