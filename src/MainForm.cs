/*
 * A Windows Forms scope that reads voltages from a weight scale, plots them and shows them as both
 * volts and weight, where weight = voltage * Gain + Offset. The scale object in ws comes from the
 * device list, from the constructor argument or from a loaded config file. START creates the
 * moving average and two rolling curves, then starts the measure timer. Each tick stores the
 * latest reading in voltage, which the display handler and the recording timer also read. Burst
 * mode instead takes a fixed number of readings in a tight loop and plots them against
 * milliseconds. The measurement ticks depend on START having run first, because they need MA and
 * both curves.
 */
using telmeren.Hardware;
using telmeren.Hardware.DAQ;
using telmeren.Synebex.Hardware;
using telmeren.Math;
using NLog;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using ZedGraph;
using Timer = System.Windows.Forms.Timer;

namespace telmeren.Synebex.WeightScaleScope
{
    [Obfuscation(ApplyToMembers = true, Feature = "renaming")]
    public partial class MainForm : Form
    {
        WeightScale ws;
        NLog.Logger nLogger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Number of measurement ticks between updates of the refresh-rate label.
        /// </summary>
        int frequencyUpdate = 10;  //display refresh

        /// <summary>
        /// Counts measurement ticks up to frequencyUpdate, then goes back to 0.
        /// </summary>
        int indexUpdate;
        Stopwatch sw = new Stopwatch();
        /// <summary>
        /// Times each block of frequencyUpdate ticks so the achieved rate can be computed.
        /// </summary>
        Stopwatch chrono = new Stopwatch();

        /// <summary>
        /// Latest reading, written by measure_Tick and read by the displays and by the recording
        /// timer.
        /// </summary>
        double voltage;
        /// <summary>
        /// Capacity of each rolling curve, which is how many points stay on screen; it is taken
        /// when START creates the curves.
        /// </summary>
        int buffer = 500;
        /// <summary>
        /// X coordinate of the next plotted point.
        /// </summary>
        int index;

        MovingAverage MA;
        /// <summary>
        /// Open only while recording.
        /// </summary>
        StreamWriter writer;
        System.Timers.Timer timerSave;

        /// <summary>
        /// Stays null until a config file is loaded, and saving does nothing while it is null.
        /// </summary>
        ConfigFile config;

        public WeightScale WeightScale
        {
            get { return this.ws; }
        }

        public MainForm()
        {
            this.InitializeComponent();
            // The recording interval and the measure timer interval both come from the numeric
            // boxes in milliseconds; later changes reach them through the ValueChanged handlers.
            this.timerSave = new System.Timers.Timer((double)this.numericUpDown2.Value);
            this.timerSave.Elapsed += new ElapsedEventHandler(this.timerSave_Elapsed);
            this.measure.Interval = (int)this.numericUpDown1.Value;
            this.InitializeGraph();

            // ListConnectedLabjacks catches its own listing errors, but a failure after that, such
            // as one raised by a handler on the selection, is logged here and leaves the list and
            // channel disabled.
            try
            {
                this.ListConnectedLabjacks();
                this.lstLabjacks.Enabled = true;
                this.channel.Enabled = true;
            }
            catch (Exception ex)
            {
                this.nLogger.Error(ex, "error listing all weightscales");
            }
        }

        /// <summary>
        /// Runs the parameterless constructor first, which may already have built a scale for the
        /// first listed device, and then replaces it with the given one.
        /// </summary>
        public MainForm(WeightScale ws) : this()
        {
            this.ws = ws;
            // Unhooked so that setting the list text below cannot build a new scale and replace
            // the supplied one.
            lstLabjacks.SelectedIndexChanged -= lstLabjacks_SelectedIndexChanged;
            lstLabjacks.Text = ws.SerialNumber.ToString();
            channel.Text = ws.Channel.ToString();
            lblGain.Text = "GAIN: " + ws.Gain.ToString("F3");
            lblOffset.Text = "OFFSET: " + ws.Offset.ToString("F3");
            lstLabjacks.Enabled = false;
            channel.Enabled = true;
        }

        private void ListConnectedLabjacks()
        {
            this.lstLabjacks.Items.Clear();
            int[] serialNumbers;
            try
            {
                serialNumbers = LabjackU3.ListAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not find any labjack or Labjack driver is not installed correctly\r\n" + ex.Message);
                return;
            }
            foreach (int serialNumber in serialNumbers)
                this.lstLabjacks.Items.Add(serialNumber.ToString());
            if (this.lstLabjacks.Items.Count <= 0)
                return;
            // Selecting the first serial number lets the selection handler build a WeightScale for
            // it with the current channel.
            this.lstLabjacks.SelectedIndex = 0;
        }

        private void timerSave_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Each row is a timestamp, a tab and the latest voltage to three decimals, so rows are
            // spaced by the save interval rather than the measurement interval.
            this.writer.WriteLine(DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.fff") + "\t" + this.voltage.ToString("F3"));
        }

        private void InitializeGraph()
        {
            // The left axis shows volts and the right axis shows kilograms, and measure_Tick keeps
            // the right axis scaled to match the left one. The X axis is hidden and tics are not
            // mirrored, so each vertical axis shows only its own scale.
            this.graph.GraphPane.Title.IsVisible = false;
            this.graph.GraphPane.YAxis.Title.Text = "Voltage [V]";
            this.graph.GraphPane.Y2Axis.Title.Text = "Weight [kg]";
            this.graph.GraphPane.Y2Axis.IsVisible = true;
            this.graph.GraphPane.XAxis.IsVisible = false;
            this.graph.GraphPane.YAxis.MajorTic.IsOpposite = false;
            this.graph.GraphPane.YAxis.MinorTic.IsOpposite = false;
            this.graph.GraphPane.Y2Axis.MajorTic.IsOpposite = false;
            this.graph.GraphPane.Y2Axis.MinorTic.IsOpposite = false;
            this.graph.GraphPane.Legend.IsVisible = false;
        }

        private void updateDisplays_Tick(object sender, EventArgs e)
        {
            this.displayVoltage.Value = this.voltage.ToString("F4");
            this.displayVoltage.Average = this.MA.Average.ToString("F4");
            this.displayVoltage.Refresh();
            // Example: 1.2 V with Gain 5 and Offset 0.5 displays 6.50; the second display applies
            // the same mapping to the moving average.
            this.displayWeight.Value = (this.voltage * this.ws.Gain + this.ws.Offset).ToString("F2");
            this.displayWeight.Average = (this.MA.Average * this.ws.Gain + this.ws.Offset).ToString("F2");
            this.displayWeight.Refresh();
        }

        private void measure_Tick(object sender, EventArgs e)
        {
            // Stopping while working means the interval counts from the end of each reading.
            this.measure.Stop();
            try
            {
                // START sets index to buffer, so the first point is plotted at buffer + 1.
                ++this.index;
                this.voltage = this.ws.GetVoltage((int)this.nSamples.Value);
                this.MA.AddValue(this.voltage);
                // CurveList[0] holds raw readings and CurveList[1] the moving average; both are
                // RollingPointPairLists, so once buffer points exist the oldest is dropped.
                this.graph.GraphPane.CurveList[0].AddPoint(this.index, this.voltage);
                this.graph.GraphPane.CurveList[1].AddPoint(this.index, this.MA.Average);
                this.graph.GraphPane.AxisChange();
                Scale scale = this.graph.GraphPane.XAxis.Scale;
                scale.Max = this.index + 1;
                // Starting the axis at the oldest retained point makes the view slide with the
                // data.
                scale.Min = this.graph.GraphPane.CurveList[0].Points[0].X;
                // The weight axis is the voltage axis mapped through Gain and Offset. Example: 0
                // to 2 V with Gain 5 and Offset 0.5 gives 0.5 to 10.5 kg.
                this.graph.GraphPane.Y2Axis.Scale.Min = this.graph.GraphPane.YAxis.Scale.Min * this.ws.Gain + this.ws.Offset;
                this.graph.GraphPane.Y2Axis.Scale.Max = this.graph.GraphPane.YAxis.Scale.Max * this.ws.Gain + this.ws.Offset;
                this.graph.Refresh();
            }
            catch (Exception ex)
            {
                // A failed reading is logged with its time, and the tick still counts toward the
                // rate and restarts the timer.
                this.txtLog.Text += DateTime.Now.ToString("HH:mm:ss") + " - " + ex.Message + "\r\n";
            }
            if (++this.indexUpdate == this.frequencyUpdate)
            {
                // Example: 10 ticks in 500 ms gives 10 / 500 * 1000 = 20 Hz.
                this.lblSampleRate.Text = "Refresh Rate: " + ((double)this.frequencyUpdate / this.chrono.ElapsedMilliseconds * 1000.0).ToString("F0") + "Hz";
                this.chrono.Reset();
                this.indexUpdate = 0;
                this.chrono.Start();
            }
            this.measure.Start();
        }

        private void clearGraph_Click(object sender, EventArgs e)
        {
            // Stopping first matters, because measure_Tick reads CurveList[0] and [1], which
            // ClearGraph removes.
            if (this.start.Text == "STOP")
                this.start_Click(sender, e);
            this.ClearGraph();
        }

        private void saveGraph_Click(object sender, EventArgs e)
        {
            this.graph.SaveAs();
        }

        private void ClearGraph()
        {
            this.graph.GraphPane.CurveList.Clear();
            // Zooming out and restoring the scale makes the next plot pick its axes automatically.
            this.graph.ZoomOutAll(this.graph.GraphPane);
            // measure_Tick fixes the X and weight ranges; the next plot scales itself again.
            this.graph.RestoreScale(this.graph.GraphPane);
            this.graph.Refresh();
            this.sw.Reset();
            this.chrono.Reset();
            this.indexUpdate = 0;
        }

        private void burst_Click(object sender, EventArgs e)
        {
            // Stops any running acquisition before the tight loop starts.
            this.clearGraph_Click(sender, e);
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            int sampleCount = (int)this.samples.Value;
            double[] voltages = new double[sampleCount];
            double[] times = new double[sampleCount];
            double sum = 0.0;
            for (int i = 0; i < sampleCount; ++i)
            {
                voltages[i] = this.ws.GetVoltage();
                // Times are whole milliseconds from the start of the burst, so fast readings can
                // share the same X value.
                times[i] = stopwatch.ElapsedMilliseconds;
                sum += voltages[i];
            }
            stopwatch.Stop();
            // Example: 1000 readings in 250 ms gives 4000 Hz.
            this.lblSampleRate.Text = "Refresh Rate: " + ((double)sampleCount / stopwatch.ElapsedMilliseconds * 1000.0).ToString("F0") + "Hz";
            this.clearGraph_Click(sender, e);
            this.graph.GraphPane.AddCurve("BURST", times, voltages, Color.Green, SymbolType.None);
            this.graph.AxisChange();
            this.graph.Refresh();
            // A burst has no single current value, so only the mean is shown.
            this.displayVoltage.Average = (sum / sampleCount).ToString("F4");
            this.displayVoltage.Value = "";
        }

        private void start_Click(object sender, EventArgs e)
        {
            if (start.Text.ToUpper() == "START")
            {
                try
                {
                    // Set first, so that after a failure the click in the catch takes the stop
                    // path.
                    start.Text = "STOP";
                    ClearGraph();
                    // The window size is read only here; the box is disabled while running, so it
                    // cannot change mid-run.
                    MA = new MovingAverage((int)average.Value);
                    index = buffer;
                    average.Enabled = false;
                    bufferUpDown.Enabled = false;
                    // The order of these two calls fixes the indexes that measure_Tick uses: red
                    // is the raw curve and violet the average.
                    graph.GraphPane.AddCurve("", new RollingPointPairList(buffer), Color.Red, SymbolType.None);
                    graph.GraphPane.AddCurve("", new RollingPointPairList(buffer), Color.BlueViolet, SymbolType.None);
                    grpRecording.Enabled = true;
                    sw.Start();
                    chrono.Start();
                    measure.Start();
                    updateLabel.Start();
                }
                catch (Exception ex)
                {
                    start.PerformClick();
                    MessageBox.Show(ex.Message);
                }
            }

            else
            {
                // An active recording is stopped first, so its timer and file end together with
                // the acquisition.
                if (btnRecord.Text == "STOP")
                    btnRecord.PerformClick();
                grpRecording.Enabled = false;
                average.Enabled = true;
                bufferUpDown.Enabled = true;
                measure.Stop();
                sw.Stop();
                chrono.Reset();
                updateLabel.Stop();
                start.Text = "START";
            }
        }

        private void channel_ValueChanged(object sender, EventArgs e)
        {
            // No scale exists yet before a device is selected or a config is loaded.
            if (this.ws == null)
                return;
            this.ws.Channel = (byte)this.channel.Value;
        }

        private void btnCalibration_Click_1(object sender, EventArgs e)
        {
            // The labels show two decimals here and three elsewhere.
            this.ws.Calibrate();
            this.lblGain.Text = "GAIN: " + this.ws.Gain.ToString("F2");
            this.lblOffset.Text = "OFFSET: " + this.ws.Offset.ToString("F2");
        }

        private void chkStreaming_CheckedChanged(object sender, EventArgs e)
        {
            this.grpAcquisition.Visible = this.chkStreaming.Checked;
            this.grpBurst.Visible = this.chkBurst.Checked;
        }

        private void btnReset_Click(object sender, EventArgs e)
        {
            // Yes sets the offset so the current average reads zero: average 0.5 V and Gain 20
            // give Offset -10, and 0.5 * 20 - 10 = 0.
            // Before the first START there is no moving average, so Yes then tares from a fresh
            // reading as No does.
            if (MessageBox.Show("use moving average ?", "", MessageBoxButtons.YesNo) == DialogResult.Yes && this.MA != null)
                this.ws.Offset = -this.MA.Average * this.ws.Gain;
            else
                this.ws.ResetOffset();
            // Refreshes the labels with the new offset.
            this.updateGainAndOffsetLabels();
        }

        private void bufferUpDown_ValueChanged(object sender, EventArgs e)
        {
            this.buffer = (int)this.bufferUpDown.Value;
            // Clearing also stops a running acquisition, so the new size takes effect at the next
            // START.
            this.clearGraph.PerformClick();
        }

        private void txtLog_TextChanged(object sender, EventArgs e)
        {
            // Moving the caret to the end keeps the newest log line in view.
            this.txtLog.SelectionStart = this.txtLog.Text.Length;
            this.txtLog.ScrollToCaret();
        }

        /// <summary>
        /// Toggles recording: START opens the chosen file and starts the save timer, and STOP ends
        /// both.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if (this.btnRecord.Text == "START")
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.DefaultExt = "txt";
                saveFileDialog.InitialDirectory = Application.StartupPath;
                saveFileDialog.Filter = "*.txt|txt";
                saveFileDialog.FilterIndex = 0;
                if (saveFileDialog.ShowDialog() != DialogResult.OK)
                    return;
                this.writer = new StreamWriter(saveFileDialog.FileName);
                // AutoFlush writes each row to disk as it is produced.
                this.writer.AutoFlush = true;
                this.timerSave.Start();
                this.btnRecord.Text = "STOP";
            }
            else
            {
                this.timerSave.Stop();
                this.writer.Flush();
                this.writer.Close();
                this.btnRecord.Text = "START";
            }
        }

        private void numericUpDown2_ValueChanged(object sender, EventArgs e)
        {
            this.timerSave.Interval = (double)this.numericUpDown2.Value;
        }

        private void numericUpDown1_ValueChanged(object sender, EventArgs e)
        {
            this.measure.Interval = (int)this.numericUpDown1.Value;
        }

        private void Scope_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Gives a caller that showed this form as a dialog an OK result.
            this.DialogResult = DialogResult.OK;
            // A recording still running is stopped, so its timer ends and its file is closed.
            if (this.btnRecord.Text == "STOP")
                this.button1_Click(sender, e);
        }

        private void lstLabjacks_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Builds a new scale for the selected serial number and the current channel, replacing
            // the previous one.
            this.ws = new WeightScale(Convert.ToInt32(this.lstLabjacks.Text), (byte)this.channel.Value);
        }

        private void btnOpenConfigFile_Click(object sender, EventArgs e)
        {
            if (this.openFileDialog1.ShowDialog() != DialogResult.OK)
                return;
            this.config = new ConfigFile(this.openFileDialog1.FileName);
            // The loaded file's scale is used directly, so saving later writes back its current
            // gain and offset.
            this.ws = this.config.WeightScale;
            this.chkAutoReset.Checked = this.config.WeightScaleAutoReset;
            this.txtConfigFile.Text = this.openFileDialog1.FileName;
            // Unhooked so that setting the list text cannot replace the loaded scale.
            this.lstLabjacks.SelectedIndexChanged -= this.lstLabjacks_SelectedIndexChanged;
            this.lstLabjacks.Text = this.ws.SerialNumber.ToString();
            // This raises channel_ValueChanged, which writes the same channel back to the scale.
            this.channel.Value = this.ws.Channel;
            // Device and channel stay fixed by the config from now on.
            this.lstLabjacks.Enabled = false;
            this.channel.Enabled = false;
            this.updateGainAndOffsetLabels();
        }

        private void updateGainAndOffsetLabels()
        {
            this.lblGain.Text = "GAIN: " + this.ws.Gain.ToString("F3");
            this.lblOffset.Text = "OFFSET: " + this.ws.Offset.ToString("F3");
        }

        private void Scope_Load(object sender, EventArgs e)
        {
            this.lstLabjacks.Items.Clear();
            int[] serialNumbers;
            try
            {
                serialNumbers = LabjackU3.ListAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not find any labjack or Labjack driver is not installed correctly\r\n" + ex.Message);
                return;
            }
            // Unlike ListConnectedLabjacks, this stores the numbers themselves rather than strings
            // and selects by text.
            foreach (int serialNumber in serialNumbers)
                this.lstLabjacks.Items.Add(serialNumber);
            if (this.lstLabjacks.Items.Count <= 0)
                return;
            this.lstLabjacks.Text = this.lstLabjacks.Items[0].ToString();
        }

        private void btnSaveConfigFile_Click(object sender, EventArgs e)
        {
            if (this.config == null)
                return;
            // The file's scale receives the gain and offset currently in use, including changes
            // from calibration or reset.
            this.config.WeightScale.Gain = this.ws.Gain;
            this.config.WeightScale.Offset = this.ws.Offset;
            this.config.WeightScaleAutoReset = this.chkAutoReset.Checked;
            this.config.Save();
        }

        private void nAnalogOut_0_ValueChanged(object sender, EventArgs e)
        {
            // Drives analog output 0 of the scale's daq to the value in the box.
            this.ws.daq.SetAnalogOutput(0, (double)this.nAnalogOut_0.Value);
        }

        private void nAnalogOut_1_ValueChanged(object sender, EventArgs e)
        {
            // Drives analog output 1 of the scale's daq to the value in the box.
            this.ws.daq.SetAnalogOutput(1, (double)this.nAnalogOut_1.Value);
        }
    }
}
