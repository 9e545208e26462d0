using Microsoft.VisualBasic;
using System.Globalization;
using System.Windows.Forms;
using telmeren.Hardware.DAQ;

namespace telmeren.Synebex.Hardware
{
    /// <summary>
    /// One load cell on one analog input of one U3 unit. Weight = voltage * Gain + Offset.
    /// </summary>
    public class WeightScale
    {
        // Readings averaged for a tare or a calibration point.
        const int CalibrationSamples = 100;

        public LabjackU3 daq;

        public WeightScale(int serialNumber, byte channel)
        {
            this.SerialNumber = serialNumber;
            this.Channel = channel;
            this.Gain = 1.0;
            this.Offset = 0.0;
            this.daq = new LabjackU3(serialNumber);
        }

        public int SerialNumber { get; }

        public byte Channel { get; set; }

        public double Gain { get; set; }

        public double Offset { get; set; }

        public double GetVoltage()
        {
            return this.daq.GetVoltage(this.Channel);
        }

        public double GetVoltage(int samples)
        {
            double sum = 0.0;
            for (int i = 0; i < samples; ++i)
                sum += this.GetVoltage();
            return sum / samples;
        }

        /// <summary>
        /// Tares the scale: the offset is set so that the current load reads zero.
        /// </summary>
        public void ResetOffset()
        {
            this.Offset = -this.GetVoltage(CalibrationSamples) * this.Gain;
        }

        /// <summary>
        /// Two-point calibration asked of the user: the empty scale, then a known weight. Cancel,
        /// or a weight that is not a number, leaves Gain and Offset as they were.
        /// </summary>
        public void Calibrate()
        {
            if (MessageBox.Show("Unload the scale, then press OK.", "Calibration", MessageBoxButtons.OKCancel) != DialogResult.OK)
                return;
            double emptyVoltage = this.GetVoltage(CalibrationSamples);
            string answer = Interaction.InputBox("Known weight on the scale [kg]:", "Calibration", "");
            double weight;
            if (!double.TryParse(answer, NumberStyles.Float, CultureInfo.CurrentCulture, out weight))
                return;
            this.Calibrate(emptyVoltage, this.GetVoltage(CalibrationSamples), weight);
        }

        internal void Calibrate(double emptyVoltage, double loadedVoltage, double weight)
        {
            this.Gain = weight / (loadedVoltage - emptyVoltage);
            this.Offset = -emptyVoltage * this.Gain;
        }
    }
}
