/*
 * Handler signature and payload for allocator progress and completion: a record count plus the
 * first and last record numbers covered.
 */
using System;

namespace ALVEZO.SerialNumber.Burner.Model
{
    public delegate void NumberGeneratorEventHandler(object sender, NumberGeneratorEventArgs e);

    public class NumberGeneratorEventArgs : EventArgs
    {
        public int ProgressCount { get; set; }
        public string From { get; set; }
        public string To { get; set; }
    }
}
