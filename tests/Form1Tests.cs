/*
 * Each test starts a python process that serves COM3 with one frequency per channel, waits for its
 * first output line and then shows a fresh form. Tests find controls by name and click them.
 * Protected ComboBox events are raised by reflection. The tests then pump the message loop until
 * replies appear in ReceivedBox or in a channel label. xUnit builds a new instance for each test,
 * so the constructor and Dispose run around every test, and logfile.txt starts absent each time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace program
{
    /// <summary>
    /// Drives the main window as a user does, against the counter's stand-in (stubs/counter.py) on a
    /// COM3 link in the working directory. Channel 4 is given 50 Hz, below the lowest frequency a
    /// frame can carry.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        readonly Process counter;
        readonly Form1 form = new Form1();

        public Form1Tests()
        {
            File.Delete("logfile.txt");
            // The arguments are the port name and then channels 1 to 4 in order, so channel 1
            // reports 1000 and channel 2 reports 2500, as the label assertions expect.
            counter = Process.Start(new ProcessStartInfo("python3", "counter.py COM3 1000 2500 50000 50")
            {
                WorkingDirectory = Environment.CurrentDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            counter.StandardOutput.ReadLine();  // the link is in place
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
            // WaitForExit after Kill makes sure the process is gone before the next test's
            // constructor starts another one on the same port.
            counter.Kill();
            counter.WaitForExit();
        }

        /// <summary>
        /// The string indexer searches only the form's direct children and yields null for an
        /// unknown name, so a renamed control fails as a NullReferenceException.
        /// </summary>
        Control Find(string name) => form.Controls[name];

        ListBox.ObjectCollection Received => ((ListBox)Find("ReceivedBox")).Items;

        /// <summary>
        /// OnDropDown and OnDropDownClosed are protected, so they are invoked through reflection on
        /// the ComboBox type to run the handlers a user's mouse would trigger.
        /// </summary>
        static void Raise(Control combo, string method) =>
            typeof(ComboBox).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(combo, new object[] { EventArgs.Empty });

        /// <summary>
        /// Polls every 5 ms while processing queued window messages so the form's handlers can
        /// update controls, and gives up after 5000 ms. It returns a final check so that a timeout
        /// becomes a failed assertion instead of a hang.
        /// </summary>
        static bool PumpUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 5000)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return done();
        }

        /// <summary>
        /// The drop-down event is raised first because, as PortListShowsTheCounter shows, COM3 is
        /// listed after it.
        /// </summary>
        void Connect()
        {
            var comBox = (ComboBox)Find("comBox");
            Raise(comBox, "OnDropDown");
            comBox.SelectedItem = "COM3";
            Click("connectButton");
        }

        void Click(string name) => ((Button)Find(name)).PerformClick();

        [Fact]
        public void MainWindowOpensDisconnected()
        {
            Assert.Equal("Čítač v1.1", form.Text);
            Assert.Equal("Connect", Find("connectButton").Text);
            foreach (var name in new[] { "sendButton", "chan1en", "chan2en", "chan3en", "chan4en", "div1sel", "div2sel", "div3sel", "div4sel" })
                Assert.False(Find(name).Enabled, name);
        }

        [Fact]
        public void PortListShowsTheCounter()
        {
            Raise(Find("comBox"), "OnDropDown");
            Assert.Equal(new object[] { "COM3" }, ((ComboBox)Find("comBox")).Items.Cast<object>());
        }

        [Fact]
        public void ConnectAndDisconnectLogEachSession()
        {
            // With no port chosen, clicking does not connect.
            Click("connectButton");
            Assert.Equal("Connect", Find("connectButton").Text);

            Connect();
            Assert.Equal("Disconnect", Find("connectButton").Text);
            Assert.True(Find("chan1en").Enabled && Find("div4sel").Enabled && Find("sendButton").Enabled);
            Click("connectButton");
            Assert.False(Find("chan1en").Enabled || Find("div4sel").Enabled || Find("sendButton").Enabled);
            Connect();
            // Opening the port list while connected is expected to end the session, so the form
            // must be back in its disconnected state.
            Raise(Find("comBox"), "OnDropDown");
            Assert.Equal("Connect", Find("connectButton").Text);
            Assert.False(Find("sendButton").Enabled);

            // The log gets one header line per session that connected, and two sessions were made
            // above.
            Assert.Equal(2, File.ReadAllLines("logfile.txt").Count(line => line.StartsWith("CITAC v1.1 log ")));
        }

        [Fact]
        public void ChannelStartsShowsItsFrequencyAndStops()
        {
            Connect();
            Click("chan1en");
            Assert.Equal("Stop", Find("chan1en").Text);
            Assert.True(PumpUntil(() => Find("chan1").Text == "Channel1: 1000Hz"), Find("chan1").Text);
            Assert.Contains("Channel 1 start", Received.Cast<string>());
            Assert.Matches(@"^Interval: \d+ms$", Find("time1").Text);

            // Channel 1 is stopped before channel 2 starts, and its stop reply arrives later, so
            // it is waited for.
            Click("chan1en");
            Click("chan2en");
            Assert.Equal("Start", Find("chan1en").Text);
            Assert.True(PumpUntil(() => Received.Contains("Channel 1 stop")));
        }

        [Fact]
        public void DividerIsSentOnlyWhenChosen()
        {
            Connect();
            var div3sel = (ComboBox)Find("div3sel");
            // Closing the list with nothing chosen must send nothing, so only the divider set
            // afterwards and the start command reach the counter, in that order.
            Raise(div3sel, "OnDropDownClosed");
            div3sel.SelectedItem = "3";
            Raise(div3sel, "OnDropDownClosed");
            Click("chan3en");
            Assert.True(PumpUntil(() => Received.Count == 2));
            Assert.Equal(new[] { "Channel 3 div 3", "Channel 3 start" }, Received.Cast<string>());
        }

        [Fact]
        public void SendPassesTypedCommand()
        {
            Connect();
            Find("SendBox").Text = "H";
            Click("sendButton");
            Assert.Equal("", Find("SendBox").Text);
            Assert.True(PumpUntil(() => Received.Contains("Channel 1 report")));
        }

        [Fact]
        public void ClosingWindowClosesTheLogWithItsReadings()
        {
            Connect();
            Click("chan2en");
            Assert.True(PumpUntil(() => Find("chan2").Text == "Channel2: 2500Hz"));
            // Closing the window writes the latest readings to the log before the file is read
            // below.
            form.Close();
            Assert.Contains(File.ReadAllLines("logfile.txt"), line => line.EndsWith(" Channel 2: 2500 Hz"));
        }

        [Fact]
        public void FrameRules()
        {
            Connect();
            Find("SendBox").Text = "ZZH";
            Click("sendButton");
            // The first byte is taken here, so each frame starts at offset 3 of the form's blocks.
            var port = (SerialPort)typeof(Form1).GetField("Port", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            while (port.BytesToRead == 0) Thread.Sleep(1);
            port.ReadByte();
            Assert.True(PumpUntil(() => Received.Count > 0));
            // The two leading letters and the removed byte must not produce any extra lines.
            Assert.Equal(new[] { "Channel 1 report" }, Received.Cast<string>());

            Click("chan4en");
            // Channel 4's label must show this figure, not the 50 passed to the process.
            Assert.True(PumpUntil(() => Find("chan4").Text == "Channel4: 95.368Hz"), Find("chan4").Text);
        }
    }
}
