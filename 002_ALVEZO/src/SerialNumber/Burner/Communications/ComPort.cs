using System;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Management;

namespace ALVEZO.SerialNumber.Burner.Communications
{
    /// <summary>
    /// One serial port, identified by its number in Value; ReviewPorts in RS232Connection compares
    /// ports by that number.
    /// </summary>
    public class ComPort
    {
        /// <summary>
        /// Constructor for a com port
        /// </summary>
        /// <param name="port"></param>
        public ComPort(string port)
        {
            Port = port;
            Description = string.Empty;

            int value;
            // Skips the first three characters, expecting a "COM" prefix, e.g. "COM12" gives 12. A
            // name with no number after them leaves Value at 0, and a name shorter than three
            // characters throws.
            if (int.TryParse(port.Substring(3), out value))
            {
                Value = value;
            }
        }

        /// <summary>
        /// Constructor for com port
        /// </summary>
        /// <param name="value"></param>
        public ComPort(int value)
        {
            Value = value;
            Port = "COM" + value.ToString();
            Description = string.Empty;
        }

        /// <summary>
        /// Gets/sets the description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets/sets the actual com port
        /// </summary>
        public string Port { get; set; }

        /// <summary>
        /// Gets the value of the port
        /// </summary>
        public int Value { get; private set; }

        /// <summary>
        /// Returns the display text of the port
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string result = string.Empty;
            if (!string.IsNullOrEmpty(Port))
            {
                // Description may be null when no device caption matched, giving e.g. "COM3 - ".
                result = Port + " - " + Description;
            }
            else
            {
                result = "COM" + Value.ToString();
            }

            return result;
        }

        /// <summary>
        /// Access to the available com ports
        /// </summary>
        public static ObservableCollection<ComPort> Ports { get; set; }

        /// <summary>
        /// Initialise the port list
        /// </summary>
        public static void InitialisePorts()
        {
            // Each call replaces the collection, so code holding the previous instance does not
            // see the new list.
            Ports = new ObservableCollection<ComPort>();

            // Get a list of com ports in the system
            var com_ports = SerialPort.GetPortNames();

            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
            {
                var list = searcher.Get().Cast<ManagementBaseObject>().ToList();

                // Get a list of all descriptions
                var descriptions = from p in list select p["Caption"].ToString();

                foreach (string com_port in com_ports)
                {
                    ComPort port = new ComPort(com_port);
                    // Matching on the bracketed name keeps "(COM1)" from matching the caption of
                    // COM12. No match leaves Description null.
                    port.Description = descriptions.Where(p => p.Contains("(" + com_port + ")")).FirstOrDefault();

                    Ports.Add(port);
                }
            }
        }
    }
}
