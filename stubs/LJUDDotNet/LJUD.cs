// Stand-in for the LabJack UD driver and the U3 units it reaches, which these machines lack.
// It holds only what the project's LabjackU3 calls. The units are the text file named by the
// environment variable LJUD_STUB_FILE, one line each: "<serial> AIN<n> <volts>" for an analog
// input, and "<serial> DAC<n> <volts>" for an analog output, which ePut writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LabJack.LabJackUD
{
    public class LabJackUDException : Exception
    {
        public LabJackUDException(string message) : base(message)
        {
        }
    }

    public static class LJUD
    {
        public enum DEVICE { U3 }

        public enum CONNECTION { USB }

        public enum IO { GET_AIN, PUT_DAC }

        // The serial of each opened unit; a handle is its index here.
        static readonly List<string> openedSerials = new List<string>();

        static string UnitsFile
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("LJUD_STUB_FILE");
                if (string.IsNullOrEmpty(path))
                    throw new LabJackUDException("driver not installed");
                return path;
            }
        }

        // A line's serial, input or output name, and volts.
        static string[] Fields(string line)
        {
            return line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        static List<string[]> ReadUnits()
        {
            return File.ReadAllLines(UnitsFile).Select(Fields).Where(fields => fields.Length == 3).ToList();
        }

        static string Serial(int handle)
        {
            if (handle < 0 || handle >= openedSerials.Count)
                throw new LabJackUDException("invalid handle " + handle);
            return openedSerials[handle];
        }

        public static void ListAll(DEVICE deviceType, CONNECTION connectionType, ref int numFound, int[] serialNumbers, int[] ids, double[] addresses)
        {
            int[] serials = ReadUnits().Select(fields => int.Parse(fields[0])).Distinct().ToArray();
            numFound = serials.Length;
            Array.Copy(serials, serialNumbers, numFound);
        }

        public static void OpenLabJack(DEVICE deviceType, CONNECTION connectionType, string address, bool firstFound, ref int handle)
        {
            if (!ReadUnits().Any(fields => fields[0] == address))
                throw new LabJackUDException("no U3 with serial " + address);
            openedSerials.Add(address);
            handle = openedSerials.Count - 1;
        }

        public static void eGet(int handle, IO ioType, int channel, ref double value, int x1)
        {
            string serial = Serial(handle);
            string[] input = ReadUnits().FirstOrDefault(fields => fields[0] == serial && fields[1] == "AIN" + channel);
            value = input == null ? 0.0 : double.Parse(input[2], CultureInfo.InvariantCulture);
        }

        public static void ePut(int handle, IO ioType, int channel, double value, int x1)
        {
            string serial = Serial(handle);
            string output = "DAC" + channel;
            List<string> lines = File.ReadAllLines(UnitsFile)
                .Where(line => !Fields(line).Take(2).SequenceEqual(new[] { serial, output }))
                .ToList();
            lines.Add(serial + " " + output + " " + value.ToString(CultureInfo.InvariantCulture));
            File.WriteAllLines(UnitsFile, lines);
        }
    }
}
