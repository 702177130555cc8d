/*
 * Drives a four-channel device over a serial port and shows what it reports. Connect opens the
 * chosen port and a log file and enables the controls, and the Start/Stop buttons and divider
 * lists write single letters to the device. Incoming bytes are read in 4-byte blocks on the port's
 * event thread and handed to Display on the form's thread. Display matches them against a rolling
 * 8-byte window to find frames. Reading frames update a channel's frequency label and its interval
 * label, whose count that channel's timer raises while it is started. Acknowledgement frames are
 * listed and logged, and the log is written only between Connect and Disconnect.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Timers;


namespace program
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Counts timer1 ticks since channel 1's last reading. Display prints the count with an
        /// "ms" label and sets it back to 0. The count only grows while the channel is started.
        /// Stopping leaves it as it is, so it resumes from that value on the next Start.
        /// </summary>
        int interval1;  // meranie intervalu
        /// <summary>
        /// interval2 to interval4 work the same way for channels 2 to 4, fed by timer2 to timer4.
        /// </summary>
        int interval2;
        int interval3;
        int interval4;
        /// <summary>
        /// Null until the first Connect, which FormClosing relies on. It is opened on Connect and
        /// closed on Disconnect, so each connection adds its own header block to the same file.
        /// </summary>
        System.IO.StreamWriter log;

        public Form1()
        {
            InitializeComponent();
        }

        private void connectButton_Click(object sender, EventArgs e)
        {
            // With no port chosen, the click does nothing: it neither connects nor disconnects.
            if (comBox.SelectedItem != null) //ak bol vybraty port 
            {
                // The button text is the only connection state the toggle reads. comBox_DropDown
                // also calls this handler to disconnect, which works because the text reads
                // "Disconnect" whenever the port is open.
                if (connectButton.Text == "Connect")
                {
                    connectButton.Text = "Disconnect";
                    // comBox_DropDown leaves PortName at the last name it probed, so it must be
                    // set from the selection here, before Open.
                    Port.PortName = (string)comBox.SelectedItem;                //nastav vybrany port
                    Port.Open();                                //pripoj port
                    // These controls stay disabled while disconnected, which keeps their handlers
                    // from writing to a closed port.
                    sendButton.Enabled = true;                  //spristupnenie ovladacich prvkov
                    chan1en.Enabled = true;
                    chan2en.Enabled = true;
                    chan3en.Enabled = true;
                    chan4en.Enabled = true;
                    div1sel.Enabled = true;
                    div2sel.Enabled = true;
                    div3sel.Enabled = true;
                    div4sel.Enabled = true;

                    // The file is found by relative name, so it lives in the process's current
                    // working directory. An existing file is appended to rather than overwritten.
                    if (System.IO.File.Exists("logfile.txt") == false)
                    {
                        log = new System.IO.StreamWriter("logfile.txt");            // vytvorenie suboru
                    }
                    else
                    {
                        log = System.IO.File.AppendText("logfile.txt");             // pripojenie k existujucemu suboru
                    }


                    // Two blank lines, a title with the connection time and one more blank line
                    // separate this session from earlier ones in the file.
                    log.WriteLine();            // zapis do suboru
                    log.WriteLine();
                    log.WriteLine("CITAC v1.1 log " + DateTime.Now);
                     log.WriteLine();
                }

                else
                {
                    connectButton.Text = "Connect";
                    // The port is closed before the log, so Display, which returns once the port
                    // is closed, drops any queued block instead of writing to the closed log.
                    Port.Close();
                    sendButton.Enabled = false;
                    chan1en.Enabled = false;
                    chan2en.Enabled = false;
                    chan3en.Enabled = false;
                    chan4en.Enabled = false;
                    div1sel.Enabled = false;
                    div2sel.Enabled = false;
                    div3sel.Enabled = false;
                    div4sel.Enabled = false;

                   // StreamWriter buffers its output, so entries reach the file only when it is
                   // closed here or in FormClosing.
                   log.Close();
                }
            }
        }

        /// <summary>
        /// Rebuilds the list each time it opens by trying to open COM2 to COM11. A port that
        /// throws, because it is absent or busy, is left out. An open connection is ended first, as
        /// Disconnect does, so its own port can be probed too.
        /// </summary>
        void comBox_DropDown(object sender, EventArgs e)
        {
            if (Port.IsOpen) connectButton_Click(sender, e);
            comBox.Items.Clear();
            for (int i = 1; i < 11; i++)
            {
                Port.PortName = "COM" + (i + 1);
                try
                {
                    // Open succeeds only for a port that exists and is free. The port is closed
                    // again at once, so probing leaves it closed.
                    Port.Open();
                    comBox.Items.Add("COM" + (i + 1));
                    Port.Close();
                }
                catch { }
            }
        }

        private void sendButton_Click(object sender, EventArgs e)
        {
            // The text goes out exactly as typed, with no line ending added. SerialPort encodes it
            // with its Encoding, which is ASCII by default. Clearing the box afterwards makes it
            // ready for the next command.
            Port.Write(SendBox.Text);
            SendBox.Text = null;
        }

        /// <summary>
        /// Port_DataReceived fills this buffer and Display copies it out. Invoke waits for Display
        /// to finish, so a block is not overwritten before it has been copied.
        /// </summary>
        private byte[] buffer = new byte[4];

        

        private void Port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Read may return fewer bytes than asked for, so the loop keeps reading from the
            // offset reached until all 4 bytes are in. With the default infinite ReadTimeout, it
            // blocks until they arrive.
            for (int count = 0; count < buffer.Length; ) count += Port.Read(buffer, count, buffer.Length - count);    // citanie 4 bytovych blokov
            // DataReceived runs on a secondary thread, while the labels, list and log are used on
            // the form's thread. Invoke runs Display there and returns only when it is done. On
            // the Mono polling path this is already the form's thread, and Invoke runs Display
            // directly.
            this.Invoke(new EventHandler(Display)); // spracovanie v vlakne formulara
        }

        /// <summary>
        /// Starts as all zeros, which are never a header, so the very first block can produce no
        /// reading on its own.
        /// </summary>
        private byte[] shift = new byte[8];
        /// <summary>
        /// Keeps the last 8 received bytes: the previous block in shift[0..3] and the newest in
        /// shift[4..7]. A device frame is 4 bytes: a header from 192 to 196, a byte no higher than
        /// 15, then two more bytes. A block that was still waiting when the port closed is dropped,
        /// as the log is closed with it.
        /// </summary>
        private void Display(object sender, EventArgs e)       // spracovanie retazca policok
        {
            if (!Port.IsOpen) return;
            // The previous newest block is moved down before the new one is copied in. This lets a
            // frame that straddles two blocks be seen whole at offsets 1 to 3.
            shift[0] = shift[4];
            shift[1] = shift[5];
            shift[2] = shift[6];
            shift[3] = shift[7];            // posun retazca
            shift[4] = buffer[0];
            shift[5] = buffer[1];
            shift[6] = buffer[2];
            shift[7] = buffer[3];           // prichadzaju data

            // The offset is how far into the older block a frame starts. Every call moves the
            // window by 4 bytes, so a frame passes through the older half in one call only and is
            // handled at most once.
            int shift_counter = 0;

            double frequency;

            // Offsets 0 to 3 are tried. A frame is accepted only when another header follows 4
            // bytes after it, so a reading is handled only once the start of the next frame has
            // arrived. At offset 3 the byte after that header has not arrived yet.
            for (; shift_counter < 4; shift_counter++)
            {
                // The second byte of both this frame and the next must be at most 15. At offset 3
                // the shift_counter == 3 test short-circuits, so index 8, past the end of shift,
                // is never read.
                if ((shift[shift_counter] >= 192 && shift[shift_counter] <= 196) && shift[shift_counter + 1] <= 15 &&    // kontrola prijmutych dat CITAC
                    (shift[shift_counter + 4] >= 192 && shift[shift_counter + 4] <= 196) && (shift_counter == 3 || shift[shift_counter + 5] <= 15))
                {

                    switch (shift[shift_counter])
                    {
                        case 192:        //  nacitavanie hodnot CH 1 ak je policko plne
                            // Bytes 1 to 3 form a 24-bit big-endian count, and 100000000 is
                            // divided by it and rounded to 3 decimals. Example: bytes 0, 39, 16
                            // give 39*256 + 16 = 10000, which shows as 10000 Hz. The largest count
                            // allowed, from 15, 255, 255, is 1048575, which gives 95.368.
                            frequency = Math.Round(((100000000.0) / (((shift[1 + shift_counter] * 65536.0) + (shift[2 + shift_counter] * 256.0) + shift[3 + shift_counter]))), 3);
                            // The log line has a timestamp and a space before "Hz"; the label has
                            // neither.
                            log.WriteLine(System.DateTime.Now + " Channel 1: " + Convert.ToString(frequency) + " Hz");
                            chan1.Text = "Channel1: " + Convert.ToString(frequency) + "Hz";
                            // Shows how many timer1 ticks passed since the previous channel 1
                            // reading, then restarts that count.
                            time1.Text = "Interval: " + Convert.ToString(interval1) + "ms";
                            interval1 = 0;
                            break;

                        case 193:       //  nacitavanie hodnot CH 2
                            // Channels 2 to 4 decode the same way, under headers 193 to 195, each
                            // with its own label and interval counter.
                            frequency = Math.Round(((100000000.0) / (((shift[1 + shift_counter] * 65536.0) + (shift[2 + shift_counter] * 256.0) + shift[3 + shift_counter]))), 3);
                            log.WriteLine(System.DateTime.Now + " Channel 2: " + Convert.ToString(frequency) + " Hz");
                            chan2.Text = "Channel2: " + Convert.ToString(frequency) + "Hz";
                            time2.Text = "Interval: " + Convert.ToString(interval2) + "ms";
                            interval2 = 0;
                            break;

                        case 194:       //  nacitavanie hodnot CH 3
                            frequency = Math.Round(((100000000.0) / (((shift[1 + shift_counter] * 65536.0) + (shift[2 + shift_counter] * 256.0) + shift[3 + shift_counter]))), 3);
                            log.WriteLine(System.DateTime.Now + " Channel 3: " + Convert.ToString(frequency) + " Hz");
                            chan3.Text = "Channel3: " + Convert.ToString(frequency) + "Hz";
                            time3.Text = "Interval: " + Convert.ToString(interval3) + "ms";
                            interval3 = 0;
                            break;

                        case 195:       //  nacitavanie hodnot CH 4
                            frequency = Math.Round(((100000000.0) / (((shift[1 + shift_counter] * 65536.0) + (shift[2 + shift_counter] * 256.0) + shift[3 + shift_counter]))), 3);
                            log.WriteLine(System.DateTime.Now + " Channel 4: " + Convert.ToString(frequency) + " Hz");
                            chan4.Text = "Channel4: " + Convert.ToString(frequency) + "Hz";
                            time4.Text = "Interval: " + Convert.ToString(interval4) + "ms";
                            interval4 = 0;
                            break;

                        // Header 196 acknowledges a command. Byte 3 is the ASCII code of the
                        // letter the matching handler writes: for example, 65 for "A" from
                        // chan1en_Click, and 68 to 71 for "D" to "G" from div1sel. Codes without a
                        // case, such as 67, are ignored, and bytes 1 and 2 are not read.
                        case 196:       // spracovanie spätnej väzby
                            switch (shift[shift_counter + 3])
                            {
                                case 65:        // ch1 start
                                    ReceivedBox.Items.Add("Channel 1 start");
                                    log.WriteLine(DateTime.Now + " Channel 1 start");
                                    break;

                                case 66:        //ch1 stop
                                    ReceivedBox.Items.Add("Channel 1 stop");
                                    log.WriteLine(DateTime.Now + " Channel 1 stop");
                                    break;

                                case 68:        //ch1 div1
                                    ReceivedBox.Items.Add("Channel 1 div 1");
                                    log.WriteLine(DateTime.Now + " Channel 1 div 1");
                                    break;

                                case 69:        //ch1 div2
                                    ReceivedBox.Items.Add("Channel 1 div 2");
                                    log.WriteLine(DateTime.Now + " Channel 1 div 2");
                                    break;

                                case 70:        //ch1 div3
                                    ReceivedBox.Items.Add("Channel 1 div 3");
                                    log.WriteLine(DateTime.Now + " Channel 1 div 3");
                                    break;

                                case 71:        //ch1 div4
                                    ReceivedBox.Items.Add("Channel 1 div 4");
                                    log.WriteLine(DateTime.Now + " Channel 1 div 4");
                                    break;

                                case 72:        // ch1 report
                                    ReceivedBox.Items.Add("Channel 1 report");
                                    log.WriteLine(DateTime.Now + " Channel 1 report");
                                    break;

                                case 81:        //ch2 start
                                    ReceivedBox.Items.Add("Channel 2 start");
                                    log.WriteLine(DateTime.Now + " Channel 2 start");
                                    break;

                                case 82:        //ch2 stop
                                    ReceivedBox.Items.Add("Channel 2 stop");
                                    log.WriteLine(DateTime.Now + " Channel 2 stop");
                                    break;

                                case 84:        //ch2 div1
                                    ReceivedBox.Items.Add("Channel 2 div 1");
                                    log.WriteLine(DateTime.Now + " Channel 2 div 1");
                                    break;

                                case 85:        //ch2 div2
                                    ReceivedBox.Items.Add("Channel 2 div 2");
                                    log.WriteLine(DateTime.Now + " Channel 2 div 2");
                                    break;

                                case 86:        //ch2 div3
                                    ReceivedBox.Items.Add("Channel 2 div 3");
                                    log.WriteLine(DateTime.Now + " Channel 2 div 3");
                                    break;

                                case 87:        //ch2 div4
                                    ReceivedBox.Items.Add("Channel 2 div 4");
                                    log.WriteLine(DateTime.Now + " Channel 2 div 4");
                                    break;

                                case 88:        // ch2 report
                                    ReceivedBox.Items.Add("Channel 2 report");
                                    log.WriteLine(DateTime.Now + " Channel 2 report");
                                    break;

                                // The channel 3 and 4 codes are the channel 1 and 2 codes plus 32,
                                // because their handlers send the lowercase forms of those
                                // letters.
                                case 97:        //ch3 start
                                    ReceivedBox.Items.Add("Channel 3 start");
                                    log.WriteLine(DateTime.Now + " Channel 3 start");
                                    break;

                                case 98:        //ch3 stop
                                    ReceivedBox.Items.Add("Channel 3 stop");
                                    log.WriteLine(DateTime.Now + " Channel 3 stop");
                                    break;

                                case 100:        //ch3 div1
                                    ReceivedBox.Items.Add("Channel 3 div 1");
                                    log.WriteLine(DateTime.Now + " Channel 3 div 1");
                                    break;

                                case 101:        //ch3 div2
                                    ReceivedBox.Items.Add("Channel 3 div 2");
                                    log.WriteLine(DateTime.Now + " Channel 3 div 2");
                                    break;

                                case 102:        //ch3 div3
                                    ReceivedBox.Items.Add("Channel 3 div 3");
                                    log.WriteLine(DateTime.Now + " Channel 3 div 3");
                                    break;

                                case 103:        //ch3 div4
                                    ReceivedBox.Items.Add("Channel 3 div 4");
                                    log.WriteLine(DateTime.Now + " Channel 3 div 4");
                                    break;

                                case 104:        // ch3 report
                                    ReceivedBox.Items.Add("Channel 3 report");
                                    log.WriteLine(DateTime.Now + " Channel 3 report");
                                    break;

                                case 113:        //ch4 start
                                    ReceivedBox.Items.Add("Channel 4 start");
                                    log.WriteLine(DateTime.Now + " Channel 4 start");
                                    break;

                                case 114:        //ch4 stop
                                    ReceivedBox.Items.Add("Channel 4 stop");
                                    log.WriteLine(DateTime.Now + " Channel 4 stop");
                                    break;

                                case 116:        //ch4 div1
                                    ReceivedBox.Items.Add("Channel 4 div 1");
                                    log.WriteLine(DateTime.Now + " Channel 4 div1");
                                    break;

                                case 117:        //ch4 div2
                                    ReceivedBox.Items.Add("Channel 4 div 2");
                                    log.WriteLine(DateTime.Now + " Channel 4 div2");
                                    break;

                                case 118:        //ch4 div3
                                    ReceivedBox.Items.Add("Channel 4 div 3");
                                    log.WriteLine(DateTime.Now + " Channel 4 div3");
                                    break;

                                case 119:        //ch4 div4
                                    ReceivedBox.Items.Add("Channel 4 div 4");
                                    log.WriteLine(DateTime.Now + " Channel 4 div4");
                                    break;

                                case 120:        // ch4 report
                                    ReceivedBox.Items.Add("Channel 4 report");
                                    log.WriteLine(DateTime.Now + " Channel 4 report");
                                    break;
                            }
                            // Only ends case 196. The loop still goes on to try the remaining
                            // offsets after a match.
                            break;
                    }
                }
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The port is closed before the log, so a block still queued for Display is dropped
            // rather than written to a closed log.
            if (Port.IsOpen) Port.Close();          // uzavretie portu pri zavrieani programu
            // log is null only if Connect was never used. A writer already closed by Disconnect
            // can be closed again without error.
            if (log != null) log.Close();
        }

        private void div1sel_DropDownClosed(object sender, EventArgs e)
        {
            // Indexes 0 to 3 map to dividers 1 to 4. With nothing chosen, SelectedIndex is -1 and
            // nothing is sent.
            switch (div1sel.SelectedIndex)
            {
                case 0:
                    // Channel 1's divider letters are D to G, which the device acknowledges under
                    // header 196 as codes 68 to 71.
                    Port.Write("D");        // ch1 nastavenie delice 1
                    break;
                case 1:
                    Port.Write("E");        // ch1 nastavenie delice 2
                    break;
                case 2:
                    Port.Write("F");        // ch1 nastavenie delice 3
                    break;
                case 3:
                    Port.Write("G");        // ch1 nastavenie delice 4
                    break;
            }
        }

        private void chan1en_Click(object sender, EventArgs e)
        {
            // The button is enabled only while connected, and this check also keeps Write from
            // throwing on a closed port.
            if (Port.IsOpen)
            {
                // The button text holds the channel's running state. Start sends "A" and begins
                // counting ticks into interval1. Stop sends "B" and pauses that count.
                if (chan1en.Text == "Start")
                {
                    Port.Write("A");        // ch1 start
                    chan1en.Text = "Stop";
                    timer1.Enabled = true;      // start merania integracneho casu 1
                }
                else
                {
                    Port.Write("B");        // ch1 stop
                    chan1en.Text = "Start";
                    timer1.Enabled = false;
                }
            }
        }

        private void div2sel_DropDownClosed(object sender, EventArgs e)
        {
            switch (div2sel.SelectedIndex)
            {
                case 0:
                    // Channel 2's divider letters are T to W, acknowledged as 84 to 87.
                    Port.Write("T");        // ch2 delic 1
                    break;
                case 1:
                    Port.Write("U");        // ch2 delic 2
                    break;
                case 2:
                    Port.Write("V");        // ch2 delic 3
                    break;
                case 3:
                    Port.Write("W");        // ch2 delic 4
                    break;
            }
        }

        private void chan2en_Click(object sender, EventArgs e)
        {
            if (Port.IsOpen)
            {
                if (chan2en.Text == "Start")
                {
                    // Channel 2's start and stop letters are Q and R, acknowledged as 81 and 82.
                    Port.Write("Q");        // ch2 start
                    chan2en.Text = "Stop";
                    timer2.Enabled = true;
                }
                else
                {
                    Port.Write("R");        // ch2 stop
                    chan2en.Text = "Start";
                    timer2.Enabled = false;
                }
            }
        }

        private void div3sel_DropDownClosed(object sender, EventArgs e)
        {
            switch (div3sel.SelectedIndex)
            {
                case 0:
                    // Channel 3 uses the lowercase forms of channel 1's divider letters,
                    // acknowledged as 100 to 103.
                    Port.Write("d");
                    break;
                case 1:
                    Port.Write("e");
                    break;
                case 2:
                    Port.Write("f");
                    break;
                case 3:
                    Port.Write("g");
                    break;
            }
        }

        private void chan3en_Click(object sender, EventArgs e)
        {
            if (Port.IsOpen)
            {
                if (chan3en.Text == "Start")
                {
                    // Channel 3's start and stop letters are a and b, acknowledged as 97 and 98.
                    // timer3 counts ticks into interval3.
                    Port.Write("a");
                    chan3en.Text = "Stop";
                    timer3.Enabled = true;
                }
                else
                {
                    Port.Write("b");
                    chan3en.Text = "Start";
                    timer3.Enabled = false;
                }
            }
        }

        private void div4sel_DropDownClosed(object sender, EventArgs e)
        {
            switch (div4sel.SelectedIndex)
            {
                case 0:
                    // Channel 4 uses the lowercase forms of channel 2's divider letters,
                    // acknowledged as 116 to 119.
                    Port.Write("t");
                    break;
                case 1:
                    Port.Write("u");
                    break;
                case 2:
                    Port.Write("v");
                    break;
                case 3:
                    Port.Write("w");
                    break;
            }
        }

        private void chan4en_Click(object sender, EventArgs e)
        {
            if (Port.IsOpen)
            {
                if (chan4en.Text == "Start")
                {
                    // Channel 4's start and stop letters are q and r, acknowledged as 113 and 114.
                    Port.Write("q");
                    chan4en.Text = "Stop";
                    timer4.Enabled = true;      // start merania integracneho casu 4
                }
                else
                {
                    Port.Write("r");
                    chan4en.Text = "Start";
                    timer4.Enabled = false;
                }
            }
        }

        private void timer1_Tick(object sender, EventArgs e)    // funkcia merania intervalu 1
        {
            // timer1 is set to a 1 ms interval, and each tick adds one. Display resets the count
            // to 0 when a channel 1 reading arrives.
            interval1++;
        }

        private void timer2_Tick(object sender, EventArgs e)
        {
            interval2++;
        }

        private void timer3_Tick(object sender, EventArgs e)
        {
            interval3++;
        }

        private void timer4_Tick(object sender, EventArgs e)
        {
            interval4++;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // Mono's SerialPort never raises DataReceived, so under Mono a timer on the form's
            // thread hands each waiting 4-byte block to Port_DataReceived instead.
            if (Type.GetType("Mono.Runtime") != null)
            {
                // The timer is owned by components, so it is disposed along with the form.
                System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer(components);
                // Polls every 5 ms. The loop drains every complete 4-byte block waiting on each
                // tick, so Port_DataReceived never blocks for missing bytes. Passing null is fine
                // because that handler does not read its event args.
                poll.Interval = 5;
                poll.Tick += delegate
                {
                    while (Port.IsOpen && Port.BytesToRead >= buffer.Length) Port_DataReceived(Port, null);
                };
                poll.Start();
            }
        }
    }
}
