/*
 * Works on the data file's stream from a worker thread and does one of two jobs. Allocate skips
 * the records the header counts as in use and stamps the next Count records in place with a
 * month-year code. It writes each of those records as a serial and/or MAC line to a new export
 * file, then rewrites the header's allocated count. FreeUnused walks every record, blanks the code
 * on records that are reserved but not burnt, and lowers the header count. Both jobs report
 * progress every 100 records and report completion through handlers that are invoked synchronously
 * on the UI dispatcher.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ALVEZO.SerialNumber.Burner.Model
{
    /// <summary>
    /// Responsibility: Allocate number and MAC Address
    /// </summary>
    public class NumberAllocator
    {
        #region Private properties

        /// <summary>
        /// These hold the first and last record numbers of the current progress block and feed From
        /// and To of each event.
        /// </summary>
        private string from = string.Empty;
        private string to = string.Empty;

        #endregion

        #region Properties

        public int Count { get; set; }
        public string FilePath { get; set; }
        public bool IncludeMACAddress { get; set; }
        public bool IncludeSerialNumber { get; set; }
        /// <summary>
        /// This is the stream shared with DataFile; Allocate also reads the header through
        /// DataFile.ReadHeader, which uses the singleton's stream, so both must be the same stream.
        /// </summary>
        public FileStream InputStream { get; set; }
        public string MY { get; set; }

        #endregion

        #region Public Methods

        public void Allocate()
        {
            string prefix = DataFile.GetInstance().Prefix;

            //open the destination file
            FileStream outputStream = new FileStream(this.FilePath, FileMode.Create, FileAccess.ReadWrite);
            InputStream.Seek(0, SeekOrigin.Begin);
            // Writes go to the same stream that is being read, and each write is flushed at once
            // so its bytes land at the position that was sought.
            StreamWriter sw = new StreamWriter(InputStream, Encoding.ASCII);
            // Rewinds the stream and leaves the position on the first record's length prefix.
            Tuple<string, int> headerInfo = DataFile.ReadHeader();
            string header = headerInfo.Item1;
            byte[] buffer = new byte[4];
            // The in-use count is read from the header, because it tells how many records to
            // skip; ReadHeader leaves the position on the first record's length prefix.
            int recordsInUse = Convert.ToInt32(header.Substring(152, 4).Trim());

            int numRead = InputStream.Read(buffer, 0, 4);

            //skip used records
            for (int i = 0; i < recordsInUse; i++)
            {
                // In-use records are taken to form a block at the start of the file, so the first
                // recordsInUse records are skipped without being inspected.
                int recordSize = BitConverter.ToInt32(buffer, 0);
                byte[] recordBuffer = new byte[recordSize];
                InputStream.Read(recordBuffer, 0, recordSize);
                // zero at the end of the file, when every record is in use
                numRead = InputStream.Read(buffer, 0, 4);
            }

            int count = 0;
            while (numRead > 0)
            {
                int recordSize = BitConverter.ToInt32(buffer, 0);
                byte[] recordBuffer = new byte[recordSize];
                InputStream.Read(recordBuffer, 0, recordSize);
                string data = Encoding.ASCII.GetString(recordBuffer);

                //write the destination file
                data = data.Substring(0, 19) + this.MY.Substring(0, 2) + data.Substring(21);
                // Seeks back by the record's length (one byte per ASCII character) and rewrites
                // the record with characters 19-20 set to MY, so the blanks in the record for
                // 0000042 become CF; the write ends where the read ended.
                InputStream.Seek(data.Length * -1, SeekOrigin.Current);
                sw.Write(data);
                sw.Flush();

                string serialNumber = data.Substring(0, 7);
                string MACAddress = DataFile.FormatMACAddress(data.Substring(7, 12));

                //write the file
                string dataToWrite = string.Empty;

                // With serial numbers, a line is the prefix, a dash, MY and the number, plus a
                // comma and the MAC if asked; without serial numbers only the MAC is written,
                // whatever IncludeMACAddress says.
                if (this.IncludeSerialNumber)
                {
                    dataToWrite = prefix + "-" + MY + serialNumber;
                    if (this.IncludeMACAddress)
                    {
                        dataToWrite = dataToWrite + "," + MACAddress;
                    }
                }
                else
                {
                    dataToWrite = MACAddress;
                }

                dataToWrite += Environment.NewLine;
                byte[] buf = Encoding.ASCII.GetBytes(dataToWrite);

                outputStream.Write(buf, 0, buf.Length);

                // Progress fires at counts 100, 200 and so on and reports the previous block: at
                // 100, From is the number stamped at count 0 and To is the number at 99; From then
                // starts again at the current number.
                if (count > 0 && count % 100 == 0)
                {
                    // Invoke is synchronous, so the worker waits until the UI handlers return.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (Progress != null)
                        {
                            Progress(this, new NumberGeneratorEventArgs()
                            {
                                ProgressCount = count,
                                From = this.from,
                                To = this.to
                            });
                        }

                    }));
                    this.from = serialNumber;
                }
                else if (count == 0)
                {
                    this.from = serialNumber;
                }
                this.to = serialNumber;
                // The next length is read before the limit check; a Count of zero or less never
                // matches, so every remaining record is stamped.
                numRead = InputStream.Read(buffer, 0, 4);
                if (++count == Count)
                {
                    break;
                }
            }

            //overwrite the number of records allocated in the header with those reserved
            DataFile.GetInstance().RecordsAllocated = DataFile.GetInstance().RecordsAllocated + count;
            // The new total is spliced into header columns 152-155 as four digits, so 250 becomes
            // 0250.
            string part1 = header.Substring(0, 152);
            int val = DataFile.GetInstance().RecordsAllocated;
            string part3 = header.Substring(156);
            header = part1 + val.ToString("D4") + part3;
            // Offset 4 skips the length prefix; ASCII writes one byte per char.
            InputStream.Seek(4, SeekOrigin.Begin);
            // The header text keeps its length, so writing it at offset 4 replaces it exactly.
            sw.Write(header);
            sw.Flush();
            // The export file is flushed to disk and closed before Complete fires.
            outputStream.Flush(true);
            outputStream.Close();
            InputStream.Flush(true);
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (Complete != null)
                {
                    Complete(this, new NumberGeneratorEventArgs()
                    {
                        ProgressCount = count,
                        From = this.from,
                        To = this.to
                    });
                }
            }));
        }

        /// <summary>
        /// Scans the read and unlocks serial numbers
        /// </summary>
        public void FreeUnused()
        {
            // The header is read directly from InputStream here, and the loop runs DataFile's
            // Count times, which was parsed from the header at open.
            InputStream.Seek(0, SeekOrigin.Begin);

            StreamWriter sw = new StreamWriter(InputStream, Encoding.ASCII);

            //get header size
            byte[] buffer = new byte[4];
            int numRead = InputStream.Read(buffer, 0, 4);
            int headerSize = BitConverter.ToInt32(buffer, 0);

            //read header
            byte[] headerBuffer = new byte[headerSize];
            InputStream.Read(headerBuffer, 0, headerSize);

            int recordsFreed = 0;

            numRead = InputStream.Read(buffer, 0, 4);

            //read and process records
            for (int i = 0; i < DataFile.GetInstance().Count; i++)
            {
                int recordSize = BitConverter.ToInt32(buffer, 0);
                byte[] recordBuffer = new byte[recordSize];
                InputStream.Read(recordBuffer, 0, recordSize);
                string data = Encoding.ASCII.GetString(recordBuffer);
                DataRecord record = DataRecord.FromString(data);

                //unlock any numbers reserved but not burned
                if (record.AllocatedDate == DataRecord.UNALLOCATED_DATE)
                {
                    // Only records that carry a code are blanked and counted; records without a
                    // code are left as they are.
                    if (record.MY != "  ")
                    {
                        // The code is replaced with two spaces, and the record is rewritten in
                        // place starting at its own first byte.
                        data = data.Substring(0, 19) + "  " + data.Substring(21);
                        InputStream.Seek(data.Length * -1, SeekOrigin.Current);
                        sw.Write(data);
                        sw.Flush();

                        //Record the amount of freed records
                        recordsFreed++;
                    }
                }
                //Have come to the point that things are burned now
                else
                {
                    // A burnt record resets the tally, so only reserved records after the last
                    // burnt one are counted: reserved, burnt, reserved, reserved gives 2, although
                    // all three codes are blanked.
                    recordsFreed = 0;
                }

                //Update the progress bar
                if (i > 0 && i % 100 == 0)
                {
                    // The progress blocks work as in Allocate, keyed on the record index: at i 100
                    // the report covers the records from index 0 to 99.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (Progress != null)
                        {
                            Progress(this, new NumberGeneratorEventArgs()
                            {
                                ProgressCount = i,
                                From = this.from,
                                To = this.to
                            });
                        }

                    }));
                    this.from = record.Number;
                }
                else if (i == 0)
                {
                    this.from = record.Number;
                }
                this.to = record.Number;
                numRead = InputStream.Read(buffer, 0, 4);
            }

            //update the number of records allocated
            string header = Encoding.ASCII.GetString(headerBuffer);

            // The tally is subtracted from the in-memory count and spliced as four digits into
            // header columns 152-155.
            DataFile.GetInstance().RecordsAllocated = DataFile.GetInstance().RecordsAllocated - recordsFreed;
            string part1 = header.Substring(0, 152);
            int val = DataFile.GetInstance().RecordsAllocated;
            string part3 = header.Substring(156);
            header = part1 + val.ToString("D4") + part3;

            //rewrite the header
            InputStream.Seek(4, SeekOrigin.Begin);
            // Seeking to 4 skips the length prefix; the header keeps its length, so it is
            // overwritten in place.
            sw.Write(header);
            sw.Flush();
            InputStream.Flush(true);
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (Complete != null)
                {
                    // Complete carries the freed tally as its count.
                    Complete(this, new NumberGeneratorEventArgs()
                    {
                        ProgressCount = recordsFreed,
                        From = this.from,
                        To = this.to
                    });
                }
            }));
        }

        #endregion

        #region Events

        /// <summary>
        /// These are plain delegate fields rather than events, and callers attach with +=; both are
        /// invoked on the UI dispatcher.
        /// </summary>
        public NumberGeneratorEventHandler Complete;
        public NumberGeneratorEventHandler Progress;

        #endregion
    }
}
