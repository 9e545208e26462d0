/*
 * Builds a reusable reading panel: three auto-sized labels stacked in one top-down, non-wrapping
 * flow panel. Each string property reads and writes one label's text directly, with no formatting
 * of its own.
 */
using System.Windows.Forms;

namespace telmeren.Synebex.WeightScaleScope
{
    /// <summary>
    /// A titled reading: the title, the value and the average, one label each, stacked.
    /// </summary>
    public class display : UserControl
    {
        readonly Label title = new Label { AutoSize = true };
        readonly Label value = new Label { AutoSize = true };
        readonly Label average = new Label { AutoSize = true };

        public display()
        {
            // The flow panel grows and shrinks with its labels, so a longer value widens the
            // content instead of wrapping it onto a new line.
            FlowLayoutPanel panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            panel.Controls.AddRange(new Control[] { this.title, this.value, this.average });
            this.Controls.Add(panel);
        }

        public string Title
        {
            get { return this.title.Text; }
            set { this.title.Text = value; }
        }

        public string Value
        {
            get { return this.value.Text; }
            // Inside the setter, a bare value is the setter's argument, so this.value is needed to
            // reach the label field.
            set { this.value.Text = value; }
        }

        public string Average
        {
            get { return this.average.Text; }
            set { this.average.Text = value; }
        }
    }
}
