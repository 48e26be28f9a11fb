/*
 * Keeps one process-wide instance that holds a single read-write FileStream over a data file. The
 * file starts with a length-prefixed header, followed by records that each have a 4-byte length
 * and fixed-width ASCII text. Open parses the header into the public properties. The static query
 * methods scan records by moving that shared stream's position: GetCurrentAvailableStartEnd and
 * GetRecord rewind first, but GetNextMatch continues from wherever the last read stopped.
 * SetBurntDate overwrites the date of the record that was just read, so it must follow a read that
 * ended on a record boundary. GenerateSerialNumbers and FreeUnusedNumbers hand the same stream to
 * a NumberAllocator on a new thread, and change notifications go through the WPF dispatcher.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;

namespace ALVEZO.SerialNumber.Burner.Model
{
    public class DataFile : INotifyPropertyChanged
    {
        #region Private Static Properties

        /// <summary>
        /// Created lazily by GetInstance; every static method works on this one object and its
        /// stream.
        /// </summary>
        private static DataFile instance;

        #endregion

        #region Public Constants

        public const string ENCRYPT_PASSPHRASE = "CHANGE_ME";

        #endregion

        #region Public Static Methods

        /// <summary>
        /// This method ensures close of the data source.
        /// </summary>
        public static void Close()
        {
            // The stream is cleared after closing, so IsOpen reports false and the scans return
            // null until Open is called again.
            DataFile d = GetInstance();
            if (d.File != null) d.File.Close();
            d.File = null;
        }


        /// <summary>
        /// Starts FreeUnused on a new thread and returns at once; the handlers run on the UI
        /// dispatcher when the allocator raises them.
        /// </summary>
        public static void FreeUnusedNumbers(NumberGeneratorEventHandler progress, NumberGeneratorEventHandler complete)
        {
            DataFile dataFile = GetInstance();
            NumberAllocator a = new NumberAllocator()
            {
                InputStream = dataFile.File
            };
            a.Complete += complete;
            a.Complete += dataFile.ExportComplete;
            a.Progress += progress;
            // The allocator reads and writes this singleton's own stream, so the stream's position
            // moves while the thread runs.
            Thread t = new Thread(a.FreeUnused);
            t.Start();
        }

        /// <summary>
        /// Gets the Data File Instance
        /// </summary>
        /// <returns></returns>
        public static DataFile GetInstance()
        {
            // Creation happens inside the lock, so two threads cannot each build an instance.
            lock (lockObj)
            {
                if (instance == null)
                {
                    instance = new DataFile();
                }
            }
            return instance;
        }

        /// <summary>
        /// Generates the serial numbers
        /// </summary>
        /// <param name="path"></param>
        /// <param name="count"></param>
        public static void GenerateSerialNumbers(string path, int count, bool includeSerialNumber, bool includeMACAddress,
             NumberGeneratorEventHandler progress, NumberGeneratorEventHandler complete)
        {
            DataFile dataFile = GetInstance();
            // MY is read from the clock once here, so every record in this run gets the same
            // month-year code.
            NumberAllocator a = new NumberAllocator()
            {
                FilePath = path,
                InputStream = dataFile.File,
                Count = count,
                IncludeSerialNumber = includeSerialNumber,
                IncludeMACAddress = includeMACAddress,
                MY = dataFile.MY
            };
            a.Complete += complete;
            a.Complete += dataFile.ExportComplete;
            a.Progress += progress;
            Thread t = new Thread(a.Allocate);

            t.Start();
        }

        /// <summary>
        /// Gets the Current Available Start and End for this Month and Year
        /// </summary>
        /// <returns></returns>
        public static Tuple<int, int, int> GetCurrentAvailableStartEnd(string MY)
        {
            Tuple<int, int, int> result = null;

            DataFile dataFile = GetInstance();
            if (DataFile.IsOpen())
            {
                int count = 0;
                int end = 0;
                int start = -1;
                // ReadHeader rewinds to offset 0 and leaves the position on the first record's
                // length prefix, so the scan covers every record.
                ReadHeader();
                byte[] sizeBuffer = new byte[4];
                int numRead = dataFile.File.Read(sizeBuffer, 0, 4);
                // Read returns 0 only at the end of the stream, which ends the scan.
                while (numRead > 0)
                {
                    // Each record is a 4-byte length in machine byte order (BitConverter) followed
                    // by that many ASCII bytes.
                    int recordSize = BitConverter.ToInt32(sizeBuffer, 0);
                    byte[] recordBuffer = new byte[recordSize];
                    dataFile.File.Read(recordBuffer, 0, recordSize);
                    string data = Encoding.ASCII.GetString(recordBuffer);
                    DataRecord record = DataRecord.FromString(data);
                    if (record.MY == MY
                        && record.AllocatedDate == DataRecord.UNALLOCATED_DATE)
                    {
                        // Start is the first match in file order and end is the last match;
                        // matches from 0000100 to 0000149 give (100, 149, 50), and no match gives
                        // (-1, 0, 0).
                        if (start < 0)
                        {
                            start = Convert.ToInt32(record.Number);
                        }
                        end = Convert.ToInt32(record.Number);
                        count++;
                    }

                    numRead = dataFile.File.Read(sizeBuffer, 0, 4);
                }
                result = Tuple.Create(start, end, count);
            }

            // Null when no file is open.
            return result;
        }



        /// <summary>
        /// Gets the Next Serial for Month an Year
        /// </summary>
        /// <returns></returns>
        public static Tuple<string, string> GetNextMatch(string MY)
        {
            Tuple<string, string> result = null;

            DataFile dataFile = GetInstance();
            if (dataFile.File != null)
            {
                string serialNumber = String.Empty;
                string MACAddress = String.Empty;

                byte[] sizeBuffer = new byte[4];
                // There is no rewind here: the scan starts where the previous read stopped, so
                // repeated calls walk forward and return null once the end is reached.
                int numRead = dataFile.File.Read(sizeBuffer, 0, 4);
                while (numRead > 0)
                {
                    int recordSize = BitConverter.ToInt32(sizeBuffer, 0);
                    byte[] recordBuffer = new byte[recordSize];
                    dataFile.File.Read(recordBuffer, 0, recordSize);
                    string data = Encoding.ASCII.GetString(recordBuffer);
                    DataRecord record = DataRecord.FromString(data);
                    if (record.MY == MY
                        && record.AllocatedDate == DataRecord.UNALLOCATED_DATE)
                    {
                        // The serial is the prefix, a dash, the month-year code and the
                        // 7-character number; prefix ABC, code CF and number 0000042 give
                        // ABC-CF0000042.
                        serialNumber = dataFile.Prefix + "-" + MY + record.Number;
                        MACAddress = DataFile.FormatMACAddress(record.MACAddress);
                        result = Tuple.Create(serialNumber, MACAddress);
                        // Breaking here leaves the position just after the matched record, which
                        // is where SetBurntDate expects it.
                        break;
                    }

                    numRead = dataFile.File.Read(sizeBuffer, 0, 4);
                }
            }

            return result;
        }


        /// <summary>
        /// Gets the record corrsponding to the Serial Number
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <param name="MY"></param>
        /// <returns></returns>
        public static Tuple<string, string> GetRecord(string serialNumber, string MY)
        {
            Tuple<string, string> result = null;

            DataFile dataFile = GetInstance();
            if (dataFile.File != null)
            {
                // Reset re-reads and re-parses the header, which rewinds to the first record and
                // raises Opened again.
                DataFile.Reset();
                string _serialNumber = String.Empty;
                string MACAddress = String.Empty;

                byte[] sizeBuffer = new byte[4];
                int numRead = dataFile.File.Read(sizeBuffer, 0, 4);
                while (numRead > 0)
                {
                    int recordSize = BitConverter.ToInt32(sizeBuffer, 0);
                    byte[] recordBuffer = new byte[recordSize];
                    dataFile.File.Read(recordBuffer, 0, recordSize);
                    string data = Encoding.ASCII.GetString(recordBuffer);
                    DataRecord record = DataRecord.FromString(data);
                    // Matching is by suffix, so 42 matches both 0000042 and 0000142, whichever
                    // comes first; MY is used only to format the result, not to filter.
                    if (record.Number.EndsWith(serialNumber)
                        && record.AllocatedDate == DataRecord.UNALLOCATED_DATE)
                    {
                        _serialNumber = dataFile.Prefix + "-" + MY + record.Number;
                        MACAddress = DataFile.FormatMACAddress(record.MACAddress);
                        result = Tuple.Create(_serialNumber, MACAddress);
                        break;
                    }

                    numRead = dataFile.File.Read(sizeBuffer, 0, 4);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the Properly Formatted MAC Address
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static string FormatMACAddress(string address)
        {
            // Needs at least 12 characters and puts colons between the pairs, so 001122AABBCC
            // becomes 00:11:22:AA:BB:CC; shorter input throws ArgumentOutOfRangeException.
            return address.Substring(0, 2)
                 + ":" + address.Substring(2, 2)
                 + ":" + address.Substring(4, 2)
                 + ":" + address.Substring(6, 2)
                 + ":" + address.Substring(8, 2)
                 + ":" + address.Substring(10, 2);

        }

        /// <summary>
        /// Signifies if there is a currently open file
        /// </summary>
        /// <returns></returns>
        public static bool IsOpen()
        {
            return GetInstance().File != null;
        }

        /// <summary>
        /// Opens the specified data file
        /// </summary>
        /// <param name="path"></param>
        public static void Open(string path)
        {
            DataFile d = GetInstance();
            // Any stream that is already open is closed first, so only one file is held at a time.
            if (d.File != null)
            {
                d.File.Close();
                d.File = null;
            }

            try
            {
                // ReadWrite access is needed because SetBurntDate and the allocator rewrite
                // records and the header in place.
                d.File = new FileStream(path, FileMode.Open, FileAccess.ReadWrite);
                d.ReadHeaderInfo();
            }
            catch (Exception ex)
            {
                // Errors are shown in a message box and not rethrown, so the caller gets no
                // exception.
                System.Windows.MessageBox.Show(ex.Message, "Open data file", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
            }

        }

        /// <summary>
        /// Returns to start of allocated units
        /// </summary>
        public static void Reset()
        {
            DataFile dataFile = GetInstance();
            if (dataFile.File != null)
            {
                // Does nothing when no file is open.
                dataFile.ReadHeaderInfo();
            }
        }

        /// <summary>
        /// Reads the next record but in its raw string format
        /// </summary>
        public static Tuple<string, int> ReadData()
        {

            Tuple<String, int> result = null;

            DataFile dataFile = GetInstance();
            if (dataFile.File != null)
            {
                byte[] buffer = new byte[4];
                // Reads the length prefix and then the record at the current position, and
                // advances past both.
                dataFile.File.Read(buffer, 0, 4);
                int numBytes = BitConverter.ToInt32(buffer, 0);
                byte[] dataBuffer = new byte[numBytes];
                dataFile.File.Read(dataBuffer, 0, numBytes);
                string data = Encoding.ASCII.GetString(dataBuffer);
                result = Tuple.Create(data, numBytes);
            }
            return result;
        }

        /// <summary>
        /// Reads the current open file as a header file, Assumes that the first 4 bytes contains the record size and reads the next section corresponding to the 
        /// record size.
        /// </summary>
        /// <returns></returns>
        public static Tuple<string, int> ReadHeader()
        {
            Tuple<string, int> result = null;
            DataFile d = GetInstance();
            if (d.File != null)
            {
                // Seeking to 0 makes every call rewind; afterwards the position is on the first
                // record's length prefix, which the scans and the allocator rely on.
                d.File.Seek(0, SeekOrigin.Begin);
                byte[] buffer = new byte[4];
                d.File.Read(buffer, 0, 4);
                int numBytes = BitConverter.ToInt32(buffer, 0);
                byte[] headerBuffer = new byte[numBytes];
                d.File.Read(headerBuffer, 0, numBytes);
                // Returns the header text together with its byte length.
                result = Tuple.Create(Encoding.ASCII.GetString(headerBuffer), numBytes);
            }
            return result;
        }

        /// <summary>
        /// Sets the record at the current position in the file as burnt
        /// </summary>
        public static void SetBurntDate()
        {

            DataFile dataFile = GetInstance();
            if (dataFile.File != null)
            {
                // Disposing this writer would also close File, so it is only flushed.
                StreamWriter stream = new StreamWriter(dataFile.File, Encoding.ASCII);
                // The stamp has the same 13 characters as the DDMMYYYY-HHMM placeholder, so the
                // record size stays the same.
                string date = DateTime.Now.ToString("ddMMyyyy-HHmm");
                date += Environment.NewLine;
                // Each record ends with its 13-character date and a newline, so seeking back by
                // stamp plus newline lands on the date field of the record just read; this only
                // holds right after a read that stopped at a record's end, as in GetNextMatch and
                // GetRecord.
                dataFile.File.Seek(date.Length * -1, SeekOrigin.Current);
                stream.Write(date);
                stream.Flush();
                // Flush(true) also forces the bytes to disk.
                dataFile.File.Flush(true);
            }
        }

        #endregion

        #region Constructors

        public DataFile()
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The header-backed properties are set only by ReadHeaderInfo.
        /// </summary>
        public int Count { get; private set; }
        public string DeviceName { get; private set; }
        public string EncryptedKeyFile { get; private set; }
        public int EndNumber { get; private set; }
        public string MY
        {
            get
            {
                // The month letter runs from A to L, and the year letter counts from 2010 and
                // wraps every 26 years; month 3 of the year five after 2010 gives C and F, so CF.
                return Convert.ToChar(65 + DateTime.Now.Month - 1).ToString() + Convert.ToChar(65 + (DateTime.Now.Year - 2010) % 26).ToString();
            }
        }
        public string Prefix { get; private set; }

        private int recordsAllocated = 0;
        public int RecordsAllocated
        {
            get
            {
                return this.recordsAllocated;
            }
            set
            {
                // Both names are raised because RecordsAvailable is derived from this value.
                this.recordsAllocated = value;
                SendPropertyChanged("RecordsAllocated");
                SendPropertyChanged("RecordsAvailable");
            }
        }
        public int RecordsAvailable
        {
            get
            {
                // Count 1000 with 250 allocated gives 750.
                return this.Count - this.recordsAllocated;
            }
        }
        public int StartNumber { get; private set; }

        public string ManufacturerName { get; private set; }
        protected virtual void SendPropertyChanged(string propertyName)
        {
            // Invoke runs the handlers synchronously on the UI thread, so a worker thread that
            // sets RecordsAllocated waits for them; Application.Current must exist.
            Application.Current.Dispatcher.Invoke(new Action(() => {
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }));
            
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// The single shared stream; null means no data file is open.
        /// </summary>
        private FileStream File { get; set; }

        #endregion

        #region Private Methods

        private void ExportComplete(Object sender, NumberGeneratorEventArgs e)
        {

        }

        /// <summary>
        /// Reads the Header Information and update the properties
        /// </summary>
        private void ReadHeaderInfo()
        {
            Tuple<string, int> t = ReadHeader();
            if (t != null)
            {
                string header = t.Item1;

                // The header is fixed-width: name 0-19, key file 20-89, prefix 90-109,
                // manufacturer 110-129, count 130-137, start 138-144, end 145-151, allocated
                // 152-155; a header shorter than 156 characters throws.
                this.DeviceName = header.Substring(0, 20).Trim();
                this.EncryptedKeyFile = header.Substring(20, 70).Trim();
                this.Prefix = header.Substring(90, 20).Trim();
                this.ManufacturerName = header.Substring(110, 20).Trim();

                this.Count = Convert.ToInt32(header.Substring(130, 8).Trim());
                this.StartNumber = Convert.ToInt32(header.Substring(138, 7).Trim());
                this.EndNumber = Convert.ToInt32(header.Substring(145, 7).Trim());
                // Setting the value through the property raises change notifications on the
                // dispatcher.
                this.RecordsAllocated = Convert.ToInt32(header.Substring(152, 4).Trim());


                // Opened fires after each successful parse, including the parse done by Reset.
                if (Opened != null)
                {
                    Opened(this, new EventArgs());
                }
            }
        }

        #endregion

        #region Events

        public event EventHandler Opened;
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Private Static Properties

        /// <summary>
        /// Guards the lazy creation in GetInstance.
        /// </summary>
        static readonly object lockObj = new Object();

        #endregion
    }
}
