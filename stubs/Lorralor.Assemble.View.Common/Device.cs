// Small replacement for the maker's Lorralor.Assemble.View.Common.Device, which no registry
// serves: one host found by the network scan, with its host name and the states of its ports.
using System.Collections.Generic;

namespace Lorralor.Assemble.View.Common
{
    public class Device
    {
        public string IpAddress { get; set; }
        public string HostName { get; set; }
        public bool? Port22 { get; set; }
        public bool? Port80 { get; set; }
        public bool? Port300 { get; set; }
        public bool? Port500 { get; set; }
        public bool? Port502 { get; set; }
        public bool? Port801 { get; set; }
        public bool? Port3671 { get; set; }
        public bool? Port41100 { get; set; }
        public bool? Port47808 { get; set; }
        public bool? Port48898 { get; set; }
        public bool? Port50000 { get; set; }

        /// <summary>
        /// The port numbers and states in the order the scan tries them.
        /// </summary>
        private IEnumerable<KeyValuePair<int, bool?>> Ports
        {
            get
            {
                yield return new KeyValuePair<int, bool?>(22, Port22);
                yield return new KeyValuePair<int, bool?>(80, Port80);
                yield return new KeyValuePair<int, bool?>(300, Port300);
                yield return new KeyValuePair<int, bool?>(500, Port500);
                yield return new KeyValuePair<int, bool?>(502, Port502);
                yield return new KeyValuePair<int, bool?>(801, Port801);
                yield return new KeyValuePair<int, bool?>(3671, Port3671);
                yield return new KeyValuePair<int, bool?>(41100, Port41100);
                yield return new KeyValuePair<int, bool?>(47808, Port47808);
                yield return new KeyValuePair<int, bool?>(48898, Port48898);
                yield return new KeyValuePair<int, bool?>(50000, Port50000);
            }
        }

        public override string ToString()
        {
            var open = new List<string>();
            foreach (var port in Ports)
            {
                if (port.Value == true)
                    open.Add(port.Key.ToString());
            }
            return string.Format("{0}  {1}  Ports: {2}", IpAddress, HostName ?? "-", string.Join(" ", open));
        }
    }
}
