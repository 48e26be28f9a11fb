/*
 * Maps one data-file record to fields and back. A record is fixed-width ASCII: a 7-character
 * number, 12 hex MAC characters, one month letter, one year letter and a 13-character allocation
 * date. ToString right-aligns each field to these widths and adds a newline, and FromString slices
 * the same offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALVEZO.SerialNumber.Burner.Model
{
    public class DataRecord
    {
        #region Public Constants

        /// <summary>
        /// Marks a record that has not been burnt yet; it has the same width as the burn stamp, so
        /// a date can overwrite it in place.
        /// </summary>
        public const string UNALLOCATED_DATE = "DDMMYYYY-HHMM";

        #endregion

        #region Properties

        public string AllocatedDate { get; set; }
        public string MACAddress { get; set; }
        public string M { get; set; }
        public string MY
        {
            get
            {
                return this.M + this.Y;
            }
            set
            {
                // Values shorter than two characters are ignored; two spaces mean that no code is
                // set.
                if (value != null && value.Length >= 2)
                {
                    this.M = value.Substring(0, 1);
                    this.Y = value.Substring(1, 1);
                }
            }
        }
        public string Number { get; set; }
        public string Y { get; set; }

        #endregion

        #region Public Static Methods

        public static DataRecord FromString(string data)
        {
            // Input needs at least 34 characters; anything after them, such as the newline, is
            // ignored.
            DataRecord record = new DataRecord
            {
                Number = data.Substring(0, 7),
                MACAddress = data.Substring(7, 12),
                M = data.Substring(19, 1),
                Y = data.Substring(20, 1),
                AllocatedDate = data.Substring(21, 13)
            };
            return record;
        }

        public override string ToString()
        {
            List<string> items = new List<string>();
            items.Add(this.Number);
            items.Add(this.MACAddress);
            items.Add(this.M + this.Y);
            items.Add(this.AllocatedDate);

            string format = "{0,7}{1,12}{2,2}{3,13}";
            return String.Format(format, items.ToArray()) + Environment.NewLine;
        }

        #endregion

    }
}
