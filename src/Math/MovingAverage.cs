using System.Collections.Generic;
using System.Linq;

namespace telmeren.Math
{
    /// <summary>
    /// Mean of the last window values added, or of all of them while fewer were added.
    /// </summary>
    public class MovingAverage
    {
        readonly int window;
        readonly Queue<double> values = new Queue<double>();

        public MovingAverage(int window)
        {
            this.window = window;
        }

        public double Average
        {
            get { return this.values.Count == 0 ? 0.0 : this.values.Average(); }
        }

        public void AddValue(double value)
        {
            this.values.Enqueue(value);
            if (this.values.Count > this.window)
                this.values.Dequeue();
        }
    }
}
