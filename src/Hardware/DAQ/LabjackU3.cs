using LabJack.LabJackUD;
using System;

namespace telmeren.Hardware.DAQ
{
    /// <summary>
    /// One LabJack U3 unit, reached through the LabJack UD driver. The driver reports errors by
    /// throwing LabJackUDException.
    /// </summary>
    public class LabjackU3
    {
        int handle;

        public LabjackU3(int serialNumber)
        {
            LJUD.OpenLabJack(LJUD.DEVICE.U3, LJUD.CONNECTION.USB, serialNumber.ToString(), false, ref this.handle);
        }

        /// <summary>
        /// The serial numbers of the U3 units connected over USB.
        /// </summary>
        public static int[] ListAll()
        {
            int numFound = 0;
            int[] serialNumbers = new int[128];
            int[] ids = new int[128];
            double[] addresses = new double[128];
            LJUD.ListAll(LJUD.DEVICE.U3, LJUD.CONNECTION.USB, ref numFound, serialNumbers, ids, addresses);
            int[] found = new int[numFound];
            Array.Copy(serialNumbers, found, numFound);
            return found;
        }

        public double GetVoltage(int channel)
        {
            double value = 0.0;
            LJUD.eGet(this.handle, LJUD.IO.GET_AIN, channel, ref value, 0);
            return value;
        }

        public void SetAnalogOutput(int channel, double volts)
        {
            LJUD.ePut(this.handle, LJUD.IO.PUT_DAC, channel, volts, 0);
        }
    }
}
