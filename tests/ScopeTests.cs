/*
 * Runs MainForm's private handlers through reflection against a units file named by an environment
 * variable, so each test controls what every input reads. SetUp writes a fresh file before each
 * test and TearDown removes it. A test can rewrite the file mid-run to change the next reading.
 * Each test then checks the form's private controls, graph curves and scale objects.
 */
using NUnit.Framework;
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using telmeren.Math;
using telmeren.Synebex.Hardware;
using telmeren.Synebex.WeightScaleScope;
using ZedGraph;
using Label = System.Windows.Forms.Label;

namespace telmeren.Synebex.WeightScaleScope.Tests
{
    // Drives MainForm's handlers as the window wires them, on units from the LabJack stand-in.
    // Dialogs would block the run, so jobs that open one are driven from just below the dialog.
    [TestFixture]
    public class ScopeTests
    {
        /// <summary>
        /// Serial numbers of the two units written to the units file; Second is given two analog
        /// channels.
        /// </summary>
        const int First = 320012345;
        const int Second = 320067890;

        string units;

        [SetUp]
        public void WriteUnits()
        {
            // A new temp file per test keeps tests from seeing each other's readings or DAC
            // writes.
            this.units = Path.GetTempFileName();
            this.SetUnits(First + " AIN0 1.000", Second + " AIN0 2.000", Second + " AIN1 0.500");
            Environment.SetEnvironmentVariable("LJUD_STUB_FILE", this.units);
        }

        [TearDown]
        public void DeleteUnits()
        {
            // File.Delete does not throw for a missing file, so this still works after
            // ReadErrorGoesIntoTheLog has already deleted it.
            File.Delete(this.units);
        }

        void SetUnits(params string[] lines)
        {
            File.WriteAllLines(this.units, lines);
        }

        static T Get<T>(MainForm form, string field)
        {
            // Reads a private field by name; a misspelled name makes GetField return null, so the
            // call fails with a NullReferenceException rather than a clear message.
            return (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        static void Click(MainForm form, string handler)
        {
            // Calls a handler with a null sender and null event args, so every handler driven this
            // way must not touch either argument.
            typeof(MainForm).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, null });
        }

        static MainForm Shown(MainForm form)
        {
            // Shows the form before the test drives it, for tests that need a live window rather
            // than a constructed one.
            form.Show();
            return form;
        }

        [Test]
        public void StartListsEveryUnitAndBuildsTheScaleOnTheFirst()
        {
            using (MainForm form = new MainForm())
            {
                ComboBox list = Get<ComboBox>(form, "lstLabjacks");
                // Second appears on two lines of the units file but is expected only once, in the
                // order the serial numbers first appear.
                CollectionAssert.AreEqual(new[] { First.ToString(), Second.ToString() }, list.Items);
                Assert.AreEqual(0, list.SelectedIndex);
                Assert.AreEqual(First, form.WeightScale.SerialNumber);
            }
        }

        [Test]
        public void ChoosingUnitAndChannelReadsThatInput()
        {
            using (MainForm form = new MainForm())
            {
                // Selecting the second unit and channel 1 must rebuild the scale on Second's AIN1,
                // which the file sets to 0.500.
                Get<ComboBox>(form, "lstLabjacks").SelectedIndex = 1;
                Get<NumericUpDown>(form, "channel").Value = 1;
                Assert.AreEqual(Second, form.WeightScale.SerialNumber);
                Assert.AreEqual(0.5, form.WeightScale.GetVoltage());
            }
        }

        [Test]
        public void StreamingPlotsReadingsMovingAverageAndWeight()
        {
            using (MainForm form = Shown(new MainForm()))
            {
                // A window of 2 readings for the average, and 100 points kept on the graph.
                Get<NumericUpDown>(form, "average").Value = 2;
                Get<NumericUpDown>(form, "bufferUpDown").Value = 100;
                Click(form, "start_Click");
                form.WeightScale.Gain = 20;
                form.WeightScale.Offset = -1;
                // 104 readings of 1.000 fill and overflow the 100-point buffer before the 3.000
                // reading arrives.
                for (int i = 0; i < 104; ++i)
                    Click(form, "measure_Tick");
                this.SetUnits(First + " AIN0 3.000");
                Click(form, "measure_Tick");
                Click(form, "updateDisplays_Tick");

                GraphPane pane = Get<ZedGraphControl>(form, "graph").GraphPane;
                // 105 readings arrive but only the last 100 are kept, so point 99 is the newest.
                Assert.AreEqual(100, pane.CurveList[0].Points.Count);
                Assert.AreEqual(3.0, pane.CurveList[0].Points[99].Y);
                // The second curve is the moving average: (1.000 + 3.000) / 2 = 2.0.
                Assert.AreEqual(2.0, pane.CurveList[1].Points[99].Y);
                // The weight axis is the voltage axis mapped through gain and offset: max × 20 −
                // 1.
                Assert.AreEqual(pane.YAxis.Scale.Max * 20 - 1, pane.Y2Axis.Scale.Max);
                Assert.AreEqual(3.0.ToString("F4"), Get<display>(form, "displayVoltage").Value);
                // Weight is 3.0 × 20 − 1 = 59; its average uses the 2.0 V mean: 2.0 × 20 − 1 = 39.
                Assert.AreEqual(59.0.ToString("F2"), Get<display>(form, "displayWeight").Value);
                Assert.AreEqual(39.0.ToString("F2"), Get<display>(form, "displayWeight").Average);
                StringAssert.StartsWith("Refresh Rate: ", Get<Label>(form, "lblSampleRate").Text);

                // A second click on start stops streaming and turns the button back to START.
                Click(form, "start_Click");
                Assert.AreEqual("START", Get<Button>(form, "start").Text);
                Click(form, "clearGraph_Click");
                Assert.AreEqual(0, pane.CurveList.Count);
            }
        }

        [Test]
        public void ReadErrorGoesIntoTheLog()
        {
            using (MainForm form = Shown(new MainForm()))
            {
                Click(form, "start_Click");
                // With the units file gone the next read fails, and the log is expected to name
                // the missing file.
                File.Delete(this.units);
                Click(form, "measure_Tick");
                StringAssert.Contains(this.units, Get<TextBox>(form, "txtLog").Text);
            }
        }

        [Test]
        public void BurstStopsStreamingAndReplacesThePreviousBurst()
        {
            using (MainForm form = Shown(new MainForm()))
            {
                Click(form, "start_Click");
                Click(form, "measure_Tick");
                Get<RadioButton>(form, "chkBurst").Checked = true;
                Get<NumericUpDown>(form, "samples").Value = 20;
                Click(form, "burst_Click");
                // Bursting twice must leave one 20-point curve, not two, and streaming must
                // already be stopped.
                Click(form, "burst_Click");

                Assert.AreEqual("START", Get<Button>(form, "start").Text);
                CurveList curves = Get<ZedGraphControl>(form, "graph").GraphPane.CurveList;
                Assert.AreEqual(1, curves.Count);
                Assert.AreEqual(20, curves[0].Points.Count);
                // The x axis must start at or before the first burst point, so the whole burst is
                // in view.
                Assert.LessOrEqual(Get<ZedGraphControl>(form, "graph").GraphPane.XAxis.Scale.Min, curves[0].Points[0].X);
                // Every burst sample reads 1.000, so their average is 1.0.
                Assert.AreEqual(1.0.ToString("F4"), Get<display>(form, "displayVoltage").Average);
            }
        }

        [Test]
        public void RecordingWritesTimedVoltagesUntilAcquisitionStops()
        {
            using (MainForm form = Shown(new MainForm()))
            {
                Click(form, "start_Click");
                Click(form, "measure_Tick");
                // What button1_Click does once its save dialog answers OK.
                string record = Path.GetTempFileName();
                typeof(MainForm).GetField("writer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, new StreamWriter(record));
                Get<Button>(form, "btnRecord").Text = "STOP";
                // One save tick writes one line, while the last reading is 1.000.
                Click(form, "timerSave_Elapsed");
                // Stopping acquisition must also end the recording, turning btnRecord back to
                // START and releasing the file so it can be read and deleted.
                Click(form, "start_Click");

                Assert.AreEqual("START", Get<Button>(form, "btnRecord").Text);
                string[] lines = File.ReadAllLines(record);
                File.Delete(record);
                Assert.AreEqual(1, lines.Length);
                // Each line is a timestamp with milliseconds, a tab, then the voltage with three
                // decimals.
                StringAssert.IsMatch(@"^\d{4}\.\d\d\.\d\d \d\d:\d\d:\d\d\.\d{3}\t" + Regex.Escape(1.0.ToString("F3")) + "$", lines[0]);
            }
        }

        [Test]
        public void CalibratedScaleShowsTheKnownWeight()
        {
            WeightScale scale = new WeightScale(First, 0);
            this.SetUnits(First + " AIN0 0.500");
            // The empty reading is taken at 0.500 V and the loaded one at 1.500 V for a known
            // weight of 10.0.
            double empty = scale.GetVoltage(10);
            this.SetUnits(First + " AIN0 1.500");
            scale.Calibrate(empty, scale.GetVoltage(10), 10.0);
            // The file still reads 1.500 V, the loaded voltage, so the display must show the known
            // weight, 10.00.
            using (MainForm form = Shown(new MainForm(scale)))
            {
                Click(form, "start_Click");
                Click(form, "measure_Tick");
                Click(form, "updateDisplays_Tick");
                Assert.AreEqual(10.0.ToString("F2"), Get<display>(form, "displayWeight").Value);
            }
        }

        [Test]
        public void ResetTaresTheScaleFromAFreshReading()
        {
            WeightScale scale = new WeightScale(First, 0) { Gain = 20 };
            // AIN0 reads 1.000 and the gain is 20, so taring must give −20, bringing 1.000 × 20 +
            // offset to zero.
            scale.ResetOffset();
            Assert.AreEqual(-20.0, scale.Offset);
        }

        [Test]
        public void MovingAverageMeansTheValuesWhileFewerThanTheWindow()
        {
            MovingAverage average = new MovingAverage(3);
            average.AddValue(1);
            average.AddValue(2);
            // With only two values in a window of three, the average is (1 + 2) / 2 = 1.5, not
            // divided by the window size.
            Assert.AreEqual(1.5, average.Average);
        }

        [Test]
        public void ConfigFileLoadsTheScaleAndSavesOnlyItsValues()
        {
            string path = Path.GetTempFileName();
            // The Other element tests that saving keeps elements the config does not own.
            File.WriteAllText(path, "<Config>\n  <Other Name=\"kept\" />\n  <WeightScale SerialNumber=\"" + Second + "\" Channel=\"1\" Gain=\"12.5\" Offset=\"-3.25\" AutoReset=\"true\" />\n</Config>");
            ConfigFile config = new ConfigFile(path);
            Assert.AreEqual(Second, config.WeightScale.SerialNumber);
            Assert.AreEqual(1, config.WeightScale.Channel);
            Assert.AreEqual(12.5, config.WeightScale.Gain);
            Assert.AreEqual(-3.25, config.WeightScale.Offset);
            Assert.IsTrue(config.WeightScaleAutoReset);

            config.WeightScale.Gain = 0.75;
            config.WeightScaleAutoReset = false;
            config.Save();
            string saved = File.ReadAllText(path);
            File.Delete(path);
            StringAssert.Contains("<Other Name=\"kept\" />", saved);
            // Gain and AutoReset must be rewritten while Offset keeps its loaded value, in this
            // attribute order.
            StringAssert.Contains("Gain=\"0.75\" Offset=\"-3.25\" AutoReset=\"false\"", saved);
        }

        [Test]
        public void AnalogOutputsSetTheUnitsDacs()
        {
            using (MainForm form = new MainForm())
            {
                // Changing each output box is expected to add a DAC line for the selected unit to
                // the units file.
                Get<NumericUpDown>(form, "nAnalogOut_0").Value = 2.5m;
                Get<NumericUpDown>(form, "nAnalogOut_1").Value = 1.25m;
                string[] lines = File.ReadAllLines(this.units);
                CollectionAssert.Contains(lines, First + " DAC0 2.5");
                CollectionAssert.Contains(lines, First + " DAC1 1.25");
            }
        }

        [Test]
        public void ScopeOnAGivenScaleShowsAndKeepsIt()
        {
            WeightScale scale = new WeightScale(Second, 1) { Gain = 2.5, Offset = -0.5 };
            using (MainForm form = new MainForm(scale))
            {
                Assert.AreEqual(Second.ToString(), Get<ComboBox>(form, "lstLabjacks").Text);
                Assert.AreEqual("1", Get<NumericUpDown>(form, "channel").Text);
                Assert.AreEqual("GAIN: 2.500", Get<Label>(form, "lblGain").Text);
                Assert.AreEqual("OFFSET: " + (-0.5).ToString("F3"), Get<Label>(form, "lblOffset").Text);
                // Closing on Shown lets ShowDialog return without user input; the result must be
                // OK and the scale passed in must be the one kept.
                form.Shown += (sender, e) => form.Close();
                Assert.AreEqual(DialogResult.OK, form.ShowDialog());
                Assert.AreSame(scale, form.WeightScale);
            }
        }
    }
}
