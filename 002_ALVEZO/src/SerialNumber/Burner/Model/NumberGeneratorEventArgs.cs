using System;

namespace ALVEZO.SerialNumber.Burner.Model
{
    /// <summary>
    /// Carries progress. From and To span the serials handled since the previous report.
    /// </summary>
    public class NumberGeneratorEventArgs : EventArgs
    {
        public int ProgressCount { get; set; }
        public string From { get; set; }
        public string To { get; set; }
    }
}
