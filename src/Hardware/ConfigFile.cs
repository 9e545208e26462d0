using System.Xml.Linq;

namespace telmeren.Synebex.Hardware
{
    /// <summary>
    /// The XML configuration of the larger program, of which this holds the weight-scale part:
    /// &lt;Config&gt;&lt;WeightScale SerialNumber="…" Channel="…" Gain="…" Offset="…" AutoReset="…" /&gt;&lt;/Config&gt;.
    /// Numbers are in the invariant culture.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly XDocument document;

        public ConfigFile(string path)
        {
            this.path = path;
            this.document = XDocument.Load(path, LoadOptions.PreserveWhitespace);
            XElement element = this.WeightScaleElement;
            this.WeightScale = new WeightScale((int)element.Attribute("SerialNumber"), (byte)(int)element.Attribute("Channel"));
            this.WeightScale.Gain = (double)element.Attribute("Gain");
            this.WeightScale.Offset = (double)element.Attribute("Offset");
            this.WeightScaleAutoReset = (bool)element.Attribute("AutoReset");
        }

        public WeightScale WeightScale { get; }

        public bool WeightScaleAutoReset { get; set; }

        XElement WeightScaleElement
        {
            get { return this.document.Root.Element("WeightScale"); }
        }

        /// <summary>
        /// Writes gain, offset and AutoReset back into the file; the rest of it stays as it was.
        /// </summary>
        public void Save()
        {
            XElement element = this.WeightScaleElement;
            element.SetAttributeValue("Gain", this.WeightScale.Gain);
            element.SetAttributeValue("Offset", this.WeightScale.Offset);
            element.SetAttributeValue("AutoReset", this.WeightScaleAutoReset);
            this.document.Save(this.path, SaveOptions.DisableFormatting);
        }
    }
}
