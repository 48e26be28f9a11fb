using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;


namespace ALVEZO.GoogleCertificate.Burner.Communications
{
    /// <summary>
    /// Wrapper structure for Port information
    /// </summary>
    public class ComPort
    {
        /// <summary>
        /// Initializes a new instance of the ComPort class.
        /// </summary>
        /// <param name="port">The numeric COM value for this port</param>
        public ComPort(string port)
        {
            this.Port = port;
            this.Description = string.Empty;

            int value;
            // Expects "COM<n>". The first three characters are dropped and the rest is parsed, so
            // "COM12" gives Value 12. A suffix that does not parse leaves Value at 0, and a name
            // shorter than three characters throws.
            if (int.TryParse(port.Substring(3), out value))
            {
                this.Value = value;
            }
        }

        public ComPort(int value)
        {
           this.Value = value;
           this.Port = "COM" + value.ToString();
           this.Description = string.Empty;
        }

        /// <summary>
        /// Gets or sets the description 
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the port name 
        /// </summary>
        public string Port { get; set; }

        /// <summary>
        /// Gets the numeric value of the port
        /// </summary>
        public int Value { get; private set; }

        /// <summary>
        /// Called when converting to string
        /// </summary>
        /// <returns>String for this instance</returns>
        public override string ToString()
        {
            string str = string.Empty;
            
            // Description may be null when no PnP caption matched, which gives "COM3 - ".
            if (string.IsNullOrEmpty(this.Port) == false)
            {
                str = this.Port + " - " + this.Description; 
            }
            else
            {
                str = "COM" + this.Value.ToString();
            }

            return str;
        }

        /// <summary>
        /// Gets the list of ports on the device
        /// </summary>
        public static ObservableCollection<ComPort> Ports { get; set; }

        /// <summary>
        /// Initialise the list of ports 
        /// </summary>
        public static void InitialisePorts()
        {
            // A new collection replaces the old one on every call, so anyone holding the previous
            // instance keeps the stale list.
            ComPort.Ports = new ObservableCollection<ComPort>();
            string[] portNames = System.IO.Ports.SerialPort.GetPortNames();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
            {
                var portlist = from p in searcher.Get().Cast<ManagementBaseObject>().ToList() select p["Caption"].ToString();
                foreach (string portName in portNames)
                {
                    ComPort port = new ComPort(portName);
                    // Matching "(COM1)" including the parentheses stops COM1 from picking up the
                    // caption of COM10.
                    port.Description = portlist.Where(p => p.Contains("(" + portName + ")")).FirstOrDefault();
                    ComPort.Ports.Add(port);
                }
            }
        }
    }
}
