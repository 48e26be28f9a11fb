namespace ALVEZO.GoogleCertificate.Burner.Communications
{
    /// <summary>
    /// Wrapper structure for a baud rate
    /// </summary>
    public class BaudRate
    {
        /// <summary>
        /// Initializes a new instance of the BaudRate class.
        /// </summary>
        /// <param name="value">The rate in bits per second</param>
        public BaudRate(int value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets the rate in bits per second
        /// </summary>
        public int Value { get; private set; }

        /// <summary>
        /// Called when converting to string
        /// </summary>
        /// <returns>String for this instance</returns>
        public override string ToString()
        {
            return this.Value.ToString();
        }
    }
}
