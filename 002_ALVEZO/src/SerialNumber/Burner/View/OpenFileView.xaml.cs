using System.IO;
using System.Windows;
using System.Windows.Controls;
using ALVEZO.SerialNumber.Burner.Model;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;

namespace ALVEZO.SerialNumber.Burner.View
{
	/// <summary>
	/// Interaction logic for OpenFileView.xaml
	/// </summary>
	public partial class OpenFileView : UserControl
	{
		public OpenFileView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Asks for the data file and opens it; DataFile's Opened event then drives the Allocate tab
		/// </summary>
		public void Open()
		{
			OpenFileDialog ofd = new OpenFileDialog();
			ofd.Title = "Open Serial Number Data File";
			ofd.CheckFileExists = true;
			if(ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				DataFile.Open(ofd.FileName);
				fileName.Content = Path.GetFileName(ofd.FileName);
			}
		}

		private void open_Click(object sender, RoutedEventArgs e)
		{
			Open();
		}
	}
}
