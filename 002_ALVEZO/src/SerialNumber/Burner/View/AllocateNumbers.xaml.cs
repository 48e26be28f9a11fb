/*
 * Lets the user export a batch of serial numbers, MAC addresses or both to a CSV file, and release
 * unused numbers, through DataFile's static operations. Both buttons stay disabled until the
 * shared DataFile raises Opened. The control then binds to the DataFile, pre-fills the count with
 * the records available, and shows the current year and month codes. Progress callbacks update the
 * labels. The completion callbacks use RecordsAllocated to show or hide the burner tab on
 * MainWindow, so MainWindow must be assigned before either operation finishes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ALVEZO.SerialNumber.Burner.Model;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;

namespace ALVEZO.SerialNumber.Burner.View
{
    /// <summary>
    /// Interaction logic for AllocateNumbers.xaml
    /// </summary>
    public partial class AllocateNumbers : UserControl
    {
		public AllocateNumbers()
		{
			InitializeComponent();
			generateSerialNumbers.IsEnabled = false;
			freeUnused.IsEnabled = false;
			DataFile.GetInstance().Opened += new EventHandler(AllocateNumbers_Opened);
		}

		public MainWindow MainWindow { get; set; }

		void AllocateNumbers_Opened(object sender, EventArgs e)
		{
			this.DataContext = DataFile.GetInstance();
			numberToAllocate.Text = DataFile.GetInstance().RecordsAvailable.ToString();
			generateSerialNumbers.IsEnabled = true;
			freeUnused.IsEnabled = true;
			// Year code letter is 'A' (65) plus (year - 2010) mod 26, so an offset of 0 shows 'A'
			// and an offset of 27 shows 'B'.
			year.Content = DateTime.Now.ToString("yyyy", System.Globalization.CultureInfo.InvariantCulture) + " (" + Convert.ToChar(65 + ((DateTime.Now.Year - 2010) % 26 ) )+ ")";
			// Month code letter is 'A' for month 1, so month 3 shows 'C'.
			month.Content = DateTime.Now.ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture) +" (" + Convert.ToChar(65 + DateTime.Now.Month - 1 ) + ")";
		}

		private void generateSerialNumbers_Click(object sender, RoutedEventArgs e)
		{
			if(DataFile.IsOpen())
			{
				int count = 0;
				exportProgress.Content = "Processing...";
				OpenFileDialog sfd = new OpenFileDialog();
				sfd.Title = "Export Serial Numbers";
				// With CheckFileExists off, the open dialog accepts a new file name and so works
				// as a save dialog.
				sfd.CheckFileExists = false;
				// Start and end are zero-padded to seven digits, so 42 becomes "0000042".
				sfd.FileName = DataFile.GetInstance().DeviceName + "_" + DataFile.GetInstance().StartNumber.ToString("D7") + "-" + DataFile.GetInstance().EndNumber.ToString("D7") + ".csv";
				if(sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					// A count that is not a number starts nothing and leaves the label showing
					// "Processing...".
					if(int.TryParse(numberToAllocate.Text, out count))
					{
						// The count is capped at what is available, so asking for 500 with 120
						// available exports 120.
						count = Math.Min(count, DataFile.GetInstance().RecordsAvailable);
						DataFile.GenerateSerialNumbers(sfd.FileName, count, generateNumber.IsChecked.Value, generateMACAddress.IsChecked.Value, ExportProgress, ExportComplete);
					}
				}
			}
		}

		void ExportProgress(object sender, NumberGeneratorEventArgs e)
		{
			exportProgress.Content = "Processed " + e.ProgressCount.ToString() + " Serial Numbers to " + e.To;
			this.UpdateLayout();           
		}

 		void ExportComplete(object sender, NumberGeneratorEventArgs e)
		{
			// Clears the free label so that only the latest operation's status is shown.
			freeProgress.Content = string.Empty;
			exportProgress.Content = "Complete " + e.ProgressCount.ToString() + " Serial Numbers processed";
			this.UpdateLayout();
			if(DataFile.GetInstance().RecordsAllocated > 0)
			{
				this.MainWindow.ShowBurnerTab(true);
			}
			
		}

		void FreeProgress(object sender, NumberGeneratorEventArgs e)
		{
			freeProgress.Content = "Processed " + e.ProgressCount.ToString() + " Serial Numbers to " + e.To;
			this.UpdateLayout();           
		}

 		void FreeComplete(object sender, NumberGeneratorEventArgs e)
		{
			 exportProgress.Content = string.Empty;
			freeProgress.Content = "Complete " + e.ProgressCount.ToString() + " Serial Numbers released";
			this.UpdateLayout();
			// The burner tab is hidden only once no allocated numbers remain.
			if(DataFile.GetInstance().RecordsAllocated == 0)
			{
				this.MainWindow.ShowBurnerTab(false);
			}
		}


		private void freeUnused_Click(object sender, RoutedEventArgs e)
		{
			freeProgress.Content = "Freeing...";
			DataFile.FreeUnusedNumbers(FreeProgress, FreeComplete);
		}       
	}
}
