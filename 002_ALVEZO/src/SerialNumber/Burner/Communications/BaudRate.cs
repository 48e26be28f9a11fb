namespace ALVEZO.SerialNumber.Burner.Communications
{
    public class BaudRate
    {
        /// <summary>
        /// Constructor for a baud rate
        /// </summary>
        /// <param name="value"></param>
        public BaudRate(int value)
        {
            Value = value;
        }

        /// <summary>
        /// Gets the rate in bits per second
        /// </summary>
        public int Value { get; private set; }

        /// <summary>
        /// Returns the display text of the rate
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Value.ToString();
        }
    }
}
