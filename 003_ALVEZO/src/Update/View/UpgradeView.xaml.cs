/*
 * Builds the upgrade screen: the user types a device IP address into four octet boxes, picks an
 * upgrade type whose command file is an embedded XML resource, fills in parameter controls
 * generated from that file, and starts the upgrade. The constructor lists the command resources,
 * and setting MainWindow then either loads a known command file straight away or shows the list of
 * types. Choosing a type rebuilds the parameter controls, each bound two-way to its parameter's
 * Value. Start hands the IP address to MainWindow.Connection and runs connect-and-execute on a
 * worker thread, which reports back through MainWindow.LogMessage and the dispatcher and restores
 * the buttons when done.
 */
namespace ALVEZO.Update.View
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using Avatar.Model;
    using System.Threading;
    using System.Windows.Controls;
    using Forms = System.Windows.Forms;
    using System.Windows.Data;
    using System.Xml;

    /// <summary>
    /// Interaction logic for UpgradeView.xaml
    /// </summary>
    public partial class UpgradeView : UserControl
    {
        /// <summary>
        /// Owner supplying Commands, Connection, Logo and the log; every handler and Run reach
        /// through it, so it must be set before any user action.
        /// </summary>
        private MainWindow mainWindow;
        /// <summary>
        /// Worker thread executing Run; null while no upgrade is running, and cleared both by Run's
        /// finally block and by Closing.
        /// </summary>
        private Thread runThread;
        /// <summary>
        /// Suffixes of every command resource after the "&lt;assembly&gt;.Commands." prefix, hidden
        /// ones included, so the MainWindow setter can find a command file even when it is not
        /// listed.
        /// </summary>
        private List<string> commandFiles;

        /// <summary>
        /// Constructor
        /// </summary>
        public UpgradeView()
        {
            // InitializeComponent must come first, because the named controls used below are
            // created from the XAML.
            this.InitializeComponent();

            this.commandFiles = new List<string>();

            // The type list and the description stay hidden until the MainWindow setter decides
            // which of them to show.
            this.upgradeTypesHeader.Visibility = Visibility.Hidden;
            this.upgradeTypes.Visibility = Visibility.Hidden;
            this.upgradeInfo.Visibility = Visibility.Collapsed;

            // Fills commandFiles now, because the MainWindow setter searches that list.
            this.PopulateUpgradeTypes();
        }

        /// <summary>
        /// Gets and set the MainWindow
        /// </summary>
        public MainWindow MainWindow
        {
            get
            {
                return this.mainWindow;
            }

            set
            {
                this.mainWindow = value;
                // The setter dereferences the new value at once, so it must not be set to null.
                this.updateName.Text = this.MainWindow.Commands.Title;
                this.image.Source = this.MainWindow.Logo;

                this.ipField1.Focus();
                this.MainWindow.LogMessage("Please enter the IP Address of your device");

                string mustFind = string.Empty;

                // If the list holds mustFind, that command file is loaded directly and its
                // description is shown; otherwise the user must pick an upgrade type from the
                // list.
                int index = this.commandFiles.IndexOf(mustFind);
                if (index == -1)
                {
                    this.upgradeTypesHeader.Visibility = Visibility.Visible;
                    this.upgradeTypes.Visibility = Visibility.Visible;
                }
                else
                {
                    this.LoadCommandFile(mustFind);
                    this.upgradeInfo.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Abort the Run thread
        /// </summary>
        public void Closing()
        {
            Thread thread = this.runThread; // Run's finally block clears the field when it ends
            if (thread != null)
            {
                // Aborting raises ThreadAbortException inside Run, so Run's finally block still
                // removes the key file, disconnects and resets the buttons.
                thread.Abort();
                this.runThread = null;
            }
        }

        /// <summary>
        /// Update the progress box in the GUI
        /// </summary>
        /// <param name="message">The message to set the progress value to</param>
        public void LogMessage(string message)
        {
            if (Application.Current != null)
            {
                // Marshals to the UI thread, so this method may be called from the Run thread;
                // Invoke blocks the caller until the text is set.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    this.progress.Text = "Progress: " + message;
                }), null);
            }
        }

        /// <summary>
        /// Create an IP Address string from the four input controls
        /// </summary>
        public string IPAddressString
        {
            get
            {
                // Concatenates the four boxes even when some are empty; for example "192", "168",
                // "" and "1" give "192.168..1", which ValidateIPAddress rejects.
                return this.ipField1.Text + "." + this.ipField2.Text + "." + this.ipField3.Text + "." + this.ipField4.Text;
            }
        }

        /// <summary>
        /// Ensure the <paramref name="ipAddressString"/> is a valid IP address
        /// </summary>
        /// <param name="ipAddressString">The IP Address string to be checked</param>
        /// <returns>True if the <paramref name="ipAddressString"/> is valid</returns>
        public bool ValidateIPAddress(string ipAddressString)
        {
            IPAddress ip = null;
            // The parsed address is thrown away; only the success flag is returned, so start is
            // enabled or disabled purely on whether the string parses.
            return IPAddress.TryParse(ipAddressString, out ip);
        }

        /// <summary>
        /// Prevent invalid inputs into the IP address boxes
        /// </summary>
        private void IPField_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Input is blocked by default and only let through once the resulting octet has been
            // checked, so letters, the period and values over 255 never reach the box.
            e.Handled = true;            
            int value;
            if (int.TryParse(e.Text, out value))
            {
                TextBox textBox = sender as TextBox;
                if (textBox != null)
                {
                    // The new character replaces any selected text and goes in at the caret rather
                    // than at the end, so "12" with the caret after "1" and input "5" is checked as "152".
                    string text = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
                    if (textBox.SelectionStart < text.Length)
                    {
                        text = text.Substring(0, textBox.SelectionStart) + e.Text + text.Substring(textBox.SelectionStart);
                    }
                    else
                    {
                        text += e.Text;
                    }

                    // Checks the box's text as it would be after the keystroke; for example "25"
                    // plus "6" gives 256, which is rejected, while "25" plus "5" gives 255, which
                    // is accepted.
                    if (int.TryParse(text, out value) && value <= 255)
                    {
                        e.Handled = false;

                        // Tag (1 to 4) identifies which octet this box holds; it is set in the
                        // XAML and picks which position the candidate text takes below.
                        int tag = Convert.ToInt16(textBox.Tag);
                        switch (tag)
                        {
                            case 1:
                                // The full address is rebuilt with the candidate octet because
                                // PreviewTextInput fires before the box's Text changes, so
                                // IPAddressString would still give the old value.
                                text = string.Format("{0}.{1}.{2}.{3}", text, this.ipField2.Text, this.ipField3.Text, this.ipField4.Text);
                                break;

                            case 2:
                                text = string.Format("{0}.{1}.{2}.{3}", this.ipField1.Text, text, this.ipField3.Text, this.ipField4.Text);
                                break;

                            case 3:
                                text = string.Format("{0}.{1}.{2}.{3}", this.ipField1.Text, this.ipField2.Text, text, this.ipField4.Text);
                                break;

                            case 4:
                                text = string.Format("{0}.{1}.{2}.{3}", this.ipField1.Text, this.ipField2.Text, this.ipField3.Text, text);
                                break;
                        }                        

                        this.start.IsEnabled = this.ValidateIPAddress(text);
                    }
                }
            }
        }

        /// <summary>
        ///  Handle key presses (jump left or right or period) in the IP address boxes
        /// </summary>
        private void IPField_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled is never set here, so the arrow keys keep their normal caret movement as
            // well as moving focus; the period character itself is then refused by
            // IPField_PreviewTextInput.
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                int tag = Convert.ToInt16(textBox.Tag);
                switch (e.Key)
                {
                    case Key.Left:
                        switch (tag)
                        {
                            case 2: this.ipField1.Focus(); break;
                            case 3: this.ipField2.Focus(); break;
                            case 4: this.ipField3.Focus(); break;
                        }

                        break;

                    case Key.Right:
                        switch (tag)
                        {
                            case 1: this.ipField2.Focus(); break;
                            case 2: this.ipField3.Focus(); break;
                            case 3: this.ipField4.Focus(); break;
                            // Right or period from the last octet moves focus to the Start button.
                            case 4: this.start.Focus(); break;
                        }

                        break;

                    case Key.OemPeriod:
                        switch (tag)
                        {
                            case 1: this.ipField2.Focus(); break;
                            case 2: this.ipField3.Focus(); break;
                            case 3: this.ipField4.Focus(); break;
                            case 4: this.start.Focus(); break;
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Validate the IP address on key up
        /// </summary>
        private void IPField_KeyUp(object sender, KeyEventArgs e)
        {
            // Re-validates after every key release, which covers deletions such as Backspace and
            // Delete that raise no text input and so pass through no preview check.
            this.start.IsEnabled = this.ValidateIPAddress(this.IPAddressString);
        }

        /// <summary>
        /// Load the command file. Construct the UI based on the commands provided.
        /// </summary>
        /// <param name="commandFileName">The command file</param>
        private void LoadCommandFile(string commandFileName)
        {
            // Loads the command file into MainWindow.Commands, whose Title, Description and
            // Parameters then drive the controls built below.
            this.MainWindow.Commands.Load(commandFileName);
            this.updateName.Text = this.MainWindow.Commands.Title;
            this.upgradeInfo.Text = this.MainWindow.Commands.Description;

            // Removes everything between the first and last child of controls and keeps both ends;
            // for example, with 5 children it removes indexes 3, 2 and 1, dropping the panels from
            // the previous command file.
            for (int i = this.controls.Children.Count - 2; i > 0; --i)
            {
                this.controls.Children.RemoveAt(i);
            }

            foreach (AvatarConnectionParameter parameter in this.MainWindow.Commands.Parameters)
            {
                // Hidden parameters get no control, but they stay in Commands.Parameters with
                // whatever Value they hold.
                if (!parameter.Visible)
                {
                    continue;
                }

                StackPanel panel = new StackPanel();
                panel.Orientation = Orientation.Vertical;
                panel.Margin = new Thickness(1, 4, 0, 0);
                // The parameter is stored on its panel so that code walking controls can reach it.
                panel.Tag = parameter;

                if (!string.IsNullOrEmpty(parameter.Prompt))
                {
                    Label label = new Label();
                    label.Margin = new Thickness(10, 0, 0, 0);
                    label.FontSize = 14;
                    label.Foreground = new SolidColorBrush(Colors.White);
                    label.Content = parameter.Prompt;
                    panel.Children.Add(label);
                }

                switch (parameter.DataType)
                {
                    case AvatarConnectionParameterDataType.String:
                        {
                            TextBox textBox = new TextBox();
                            textBox.Margin = new Thickness(14, 0, 0, 0);
                            textBox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                            textBox.HorizontalAlignment = HorizontalAlignment.Left;
                            textBox.Height = 20;
                            textBox.CaretBrush = Brushes.White;
                            textBox.Background = Brushes.Transparent;
                            textBox.Foreground = Brushes.White;
                            textBox.IsReadOnly = parameter.ReadOnly;
                            textBox.IsTabStop = !parameter.ReadOnly;

                            if (parameter.ReadOnly)
                            {
                                textBox.BorderThickness = new Thickness(0);
                                textBox.FontWeight = FontWeights.Bold;
                            }

                            Binding binding = new Binding();
                            binding.Source = parameter;
                            binding.Path = new PropertyPath("Value");
                            binding.Mode = BindingMode.TwoWay;
                            // PropertyChanged pushes each keystroke into parameter.Value at once,
                            // not only when focus is lost.
                            binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                            BindingOperations.SetBinding(textBox, TextBox.TextProperty, binding);

                            // The box is sized to the starting value only when the parameter has one.
                            if (!string.IsNullOrEmpty(parameter.Value))
                            {
                                // Measures the starting value in the box's own font; the extra 20
                                // leaves room for borders and padding. Without a starting value
                                // the box keeps its default width.
                                FormattedText text = new FormattedText(parameter.Value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(textBox.FontFamily, textBox.FontStyle, textBox.FontWeight, textBox.FontStretch), textBox.FontSize, Brushes.Black, new NumberSubstitution(), TextFormattingMode.Display);
                                textBox.Width = text.Width + 20;
                            }

                            panel.Children.Add(textBox);
                            break;
                        }

                    case AvatarConnectionParameterDataType.EmbeddedResourceList:
                        {
                            ComboBox comboBox = new ComboBox();
                            comboBox.Margin = new Thickness(14, 0, 0, 0);
                            comboBox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                            comboBox.HorizontalAlignment = HorizontalAlignment.Left;
                            comboBox.Height = 20;
                            comboBox.Width = 200;
                            comboBox.Foreground = Brushes.Black;

                            Binding binding = new Binding();
                            binding.Source = parameter;
                            binding.Path = new PropertyPath("Value");
                            binding.Mode = BindingMode.TwoWay;
                            binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                            binding.Converter = new EmbeddedResourceToComboBoxItemConverter();
                            // The converter maps between parameter.Value and a ComboBoxItem from
                            // the list built below.
                            BindingOperations.SetBinding(comboBox, ComboBox.SelectedItemProperty, binding);

                            foreach (string resourceName in Assembly.GetExecutingAssembly().GetManifestResourceNames())
                            {
                                string option = resourceName;
                                // Only resources containing ".key.encrypted" are offered. The
                                // display text is the segment before that suffix after the last
                                // dot, so "A.B.name.key.encrypted" is shown as "name", and the
                                // item's Tag keeps the full resource name.
                                int startPosition = resourceName.IndexOf(".key.encrypted");
                                if (startPosition >= 0)
                                {
                                    option = resourceName.Substring(0, startPosition);
                                    startPosition = option.LastIndexOf(".");
                                    option = option.Substring(startPosition + 1);
                                    ComboBoxItem item = new ComboBoxItem();
                                    item.Content = option;
                                    item.Tag = resourceName;
                                    comboBox.Items.Add(item);
                                }
                            }

                            panel.Children.Add(comboBox);
                            break;
                        }

                    case AvatarConnectionParameterDataType.File:
                        {
                            StackPanel stackPanel = new StackPanel();
                            stackPanel.Orientation = Orientation.Horizontal;
                            stackPanel.Margin = new Thickness(14, 0, 0, 0);

                            Button button = new Button();
                            button.Height = 25;
                            button.Width = 75;
                            button.Content = "Select";

                            Binding binding = new Binding();
                            binding.Source = parameter;
                            binding.Path = new PropertyPath("Value");
                            binding.Mode = BindingMode.TwoWay;
                            binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                            // Tag on the button is the binding target, so the selected path
                            // written to Tag below flows into parameter.Value through the two-way
                            // binding.
                            BindingOperations.SetBinding(button, Button.TagProperty, binding);
                            button.Click += (sender, e) =>
                            {
                                Forms.OpenFileDialog dialog = new Forms.OpenFileDialog();
                                dialog.CheckFileExists = true;
                                dialog.Multiselect = false;
                                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                                {
                                    (sender as Button).Tag = dialog.FileName;
                                    StringBuilder builder = new StringBuilder(48);
                                    // Shortens the path with an ellipsis to fit a 48-character
                                    // buffer, which includes the terminating null, so at most 47
                                    // characters are shown.
                                    PathCompactPathEx(builder, dialog.FileName, 48, 0);
                                    (((sender as Button).Parent as StackPanel).Children[1] as TextBlock).Text = builder.ToString();
                                }
                            };

                            stackPanel.Children.Add(button);

                            TextBlock textBlock = new TextBlock();
                            textBlock.Margin = new Thickness(8, 0, 0, 0);
                            textBlock.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                            // Placeholder text is shown until a file is chosen; Children[1] in the
                            // click handler refers to this TextBlock, so the button must stay at
                            // index 0.
                            textBlock.Text = @"\Directory\Path";
                            stackPanel.Children.Add(textBlock);

                            panel.Children.Add(stackPanel);
                            break;
                        }
                }

                // Inserts before the last child, keeping the controls in parameter order and
                // keeping that last child at the bottom.
                this.controls.Children.Insert(this.controls.Children.Count - 1, panel);
            }
        }

        /// <summary>
        /// Populate the upgrade types list
        /// </summary>
        private void PopulateUpgradeTypes()
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            // Builds the resource prefix from the assembly's simple name; for example, a FullName
            // of "Tool, Version=..." gives "Tool.Commands.", and a resource named
            // "Tool.Commands.x.xml" is recorded as "x.xml".
            string find = thisAssembly.FullName.Substring(0, thisAssembly.FullName.IndexOf(",")) + ".Commands.";
            foreach (string resourceName in thisAssembly.GetManifestResourceNames())
            {
                if (resourceName.StartsWith(find))
                {
                    string commandFile = resourceName.Substring(find.Length);
                    // Added before the visibility check, so hidden command files can still be
                    // looked up by name.
                    this.commandFiles.Add(commandFile);
                    using (Stream commandsContent = thisAssembly.GetManifestResourceStream(resourceName))
                    {
                        if (commandsContent != null)
                        {
                            using (StreamReader streamReader = new StreamReader(commandsContent))
                            {
                                string xml = streamReader.ReadToEnd();
                                XmlDocument xdoc = new XmlDocument();
                                xdoc.LoadXml(xml);

                                bool visible = true;
                                XmlElement element = xdoc.DocumentElement.SelectSingleNode("visible") as XmlElement;
                                if (element != null)
                                {
                                    // Convert.ToBoolean accepts only "true" or "false" (any case,
                                    // surrounding spaces allowed); any other text throws and stops
                                    // the listing in the constructor.
                                    visible = Convert.ToBoolean(element.GetAttribute("visible"));
                                }

                                if (visible)
                                {
                                    element = xdoc.DocumentElement.SelectSingleNode("title") as XmlElement;
                                    if (element != null)
                                    {
                                        // A command file is listed only when it is visible and has
                                        // a title element; the item's Tag carries the file name
                                        // that upgradeTypes_SelectionChanged passes to
                                        // LoadCommandFile.
                                        ListViewItem item = new ListViewItem();
                                        item.Content = element.GetAttribute("title");
                                        item.Tag = commandFile;
                                        this.upgradeTypes.Items.Add(item);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Use a connection provider to execute the upgrade commands
        /// </summary>
        private void Run()
        {
            bool success = false;

            try
            {
                // Runs on runThread. The key file is written out before validating because the
                // finally block removes it again on every path.
                this.MainWindow.Connection.ExtractPPKFile();

                if (this.MainWindow.Connection.ValidateConnectionDetails())
                {
                    this.MainWindow.LogMessage("Waiting for conection to " + this.MainWindow.Connection.HostName);
                    // Waits up to one minute for the device; a timeout logs a message and skips
                    // Connect and the commands.
                    if (this.MainWindow.Connection.WaitConnection(new TimeSpan(0, 1, 0)))
                    {
                        if (this.MainWindow.Connection.Connect())
                        {
                            this.MainWindow.LogMessage("Connected to " + this.MainWindow.Connection.HostName);
                            // success is set only if ExecuteAll returns without throwing; any
                            // exception is logged as a message and the finally block still runs.
                            this.MainWindow.Commands.ExecuteAll();
                            success = true;
                        }
                    }
                    else
                    {
                        this.MainWindow.LogMessage("Unable to connect to " + this.MainWindow.Connection.HostName);
                    }
                }
                else
                {
                    this.MainWindow.LogMessage("Invalid Connection Details");
                }
            }
            catch (Exception exception)
            {
                this.MainWindow.LogMessage("EXCEPTION :" + exception.Message);
            }
            finally
            {
                this.MainWindow.Connection.RemovePPKFile();
                this.MainWindow.Connection.Disconnect();

                // Both checks are needed: success shows that the connection and execution path was
                // reached, and RunState shows how the commands themselves ended. A failed Connect
                // leaves success false and so reports ErrorCode.
                if (success && this.MainWindow.Commands.RunState == AvatarConnectionRunState.Success)
                {
                    this.MainWindow.LogMessage("The update has completed successfully");
                }
                else
                {
                    this.MainWindow.LogMessage("The update has encountered errors (" + this.MainWindow.Commands.ErrorCode + ")");
                }

                if (Application.Current != null)
                {
                    // This runs on the worker thread, so the button and controls are reset through
                    // the dispatcher.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        this.start.Content = "Start Upgrade";
                        this.controls.IsEnabled = true;
                    }), null);
                }

                // Clearing the field lets Closing see that no upgrade is running.
                this.runThread = null;
            }
        }

        /// <summary>
        /// Start the update in a thread if we've changed the GUI appropriately
        /// </summary>
        private void start_Click(object sender, RoutedEventArgs e)
        {
            // Disables all parameter controls for the run; Run re-enables them when it ends,
            // whatever the outcome.
            this.start.Content = "Upgrading";
            this.controls.IsEnabled = false;
            this.MainWindow.LogMessage("Starting Upgrade");

            // HostName must be set before the thread starts, because Run reads it straight away.
            this.MainWindow.Connection.HostName = this.IPAddressString;
            this.runThread = new Thread(new ThreadStart(this.Run));
            this.runThread.Start();

            // Moves focus onto the view itself so that no octet box or disabled control keeps it
            // during the run.
            this.Focus();
        }

        /// <summary>
        /// Write the log to a file and open it
        /// </summary>
        private void printLog_Click(object sender, RoutedEventArgs e)
        {
            // The "/" and ":" separators are stripped from the date and time so the name contains
            // no path or drive characters; other separators depend on the current culture.
            string fileName = this.MainWindow.DirectoryName + "\\ALVEZO Updater " + DateTime.Now.ToShortDateString().Replace("/", "") + "_" + DateTime.Now.ToShortTimeString().Replace(":", "") + ".log";
            using(StreamWriter logFile = new StreamWriter(fileName))
            {
                foreach(LogMessage logMessage in this.MainWindow.LogMessages)
                {
                    // Each line starts with the entry's own time in the same compact form as the
                    // file name, followed by its message.
                    logFile.WriteLine(logMessage.Time.ToShortDateString().Replace("/", "") + "_" + logMessage.Time.ToShortTimeString().Replace(":", "") + " " + logMessage.Message);
                }

                logFile.Flush();
                logFile.Close();
            }

            // Opens the written file with whatever program is associated with ".log".
            Process.Start(fileName);
        }

        /// <summary>
        /// On selection changed of the upgrade types box, load the associated command file
        /// </summary>
        private void upgradeTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deselection raises the event with nothing added, which is ignored; only the first
            // newly selected item is loaded.
            if (e.AddedItems.Count > 0)
            {
                ListViewItem item = e.AddedItems[0] as ListViewItem;
                // Tag is the command file suffix recorded by PopulateUpgradeTypes.
                this.LoadCommandFile(item.Tag as string);
            }
        }

        /// <summary>
        /// Win32 path shortener used by the File parameter's Select button; cchMax is the buffer
        /// size in characters, including the terminating null.
        /// </summary>
        [DllImport("shlwapi.dll")]
        static extern bool PathCompactPathEx([Out] StringBuilder pszOut,string szPath,int cchMax,int dwFlags);
    }
}
