using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// One service instance found by <see cref="SOLNOTECMdns.Browse"/>.
    /// </summary>
    public class SOLNOTECMdnsService
    {
        /// <summary>
        /// The instance name, e.g. "Hue Bridge - 1A2B3C".
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Its IPv4 address.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Its port, from the SRV record.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Its TXT record as key=value pairs, keys in lower case.
        /// </summary>
        public Dictionary<string, string> Txt { get; set; } = new Dictionary<string, string>();

        public override string ToString()
        {
            return Name + " at " + Address + ':' + Port;
        }
    }
}
