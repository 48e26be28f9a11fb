using System.Xml.Serialization;

namespace ALVEZO.SerialNumber.Model.Burner
{
	/// <summary>
	/// A serial number
	/// </summary>
	public class SerialNumber
	{
		/// <summary>
		/// A string value which should contain the full serial number
		/// </summary>
		public string Number { get; set; }
		/// <summary>
		/// A string value that may contain the network MAC address
		/// </summary>
		public string MACAddress { get; set; }
	}
}
