namespace Microsoft.Consulting.Phone.LastFm.Services.Model
{
    using System.Xml.Linq;

    /// <summary>
    /// An answer of the web API; IsStatusOK is false on a failed status or a failed request.
    /// </summary>
    public class LastFmResponse
    {
        public bool IsStatusOK { get; private set; }

        /// <summary>
        /// Reads the answer's &lt;lfm&gt; element.
        /// </summary>
        internal void Load(XElement lfm)
        {
            this.IsStatusOK = (string)lfm.Attribute("status") == "ok";
            if (this.IsStatusOK)
            {
                this.Read(lfm);
            }
        }

        protected virtual void Read(XElement lfm)
        {
        }
    }
}
