/*
 * Keeps a rolling set of daily CSV logs of controller readings. The constructor first moves any
 * matching log files from the older root folder into the Logs subfolder. It then makes sure
 * today's file exists, prunes the oldest files, and subscribes to the controller's
 * NewDataAvailable event. From then on each event appends one row, built from the controller's
 * current values, to the file named at construction. The row object and the start time are shared
 * across events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

using CsvHelper;
using CsvHelper.Configuration.Attributes;

namespace AlveLio
{
    public class CSVRecorder
    {
        /// <summary>
        /// Base folder under the machine-wide application data directory; log files found directly
        /// here are moved into RecordLocation.
        /// </summary>
        private static readonly string RootLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Morehouse Instrument Company", "HCS");
        private static readonly string RecordLocation = Path.Combine(RootLocation, "Logs");
        /// <summary>
        /// The trailing space is part of every log name, which is the prefix, then a yy-MM-dd date,
        /// then .csv.
        /// </summary>
        private static readonly string FileName = "SYTANIXControlData ";
        private static readonly string fileExtension = ".csv";
        private static readonly string dateFormat = "yy-MM-dd";
        /// <summary>
        /// Each ? matches one character, so the pattern picks up only names with an eight-character
        /// date part in the dateFormat shape.
        /// </summary>
        private static readonly string fileSearchPattern = FileName + "??-??-??" + fileExtension;

        /// <summary>
        /// Upper bound on log files kept after pruning in the constructor.
        /// </summary>
        private static readonly int MaxDataFiles = 5;

        private StateMachine Controller;
        /// <summary>
        /// Chosen once in the constructor, so a recorder running past midnight keeps appending to
        /// the file of the day it was created.
        /// </summary>
        private string RecordName;


        public CSVRecorder(StateMachine Controller)
        {
            Directory.CreateDirectory(RecordLocation);
            // Gather all files from root location
            IEnumerable<string> RootFiles = Directory.EnumerateFiles(RootLocation, fileSearchPattern, new EnumerationOptions() { RecurseSubdirectories = false, MatchCasing = MatchCasing.CaseSensitive });

            // Move files from root to logs folder.
            foreach (string file in RootFiles)
            {
                // A file whose name already exists in Logs is left in the root folder rather than
                // overwritten.
                if (!(File.Exists(Path.Combine(RecordLocation, Path.GetFileName(file)))))
                {
                    try
                    {
                        File.Move(file, Path.Combine(RecordLocation, Path.GetFileName(file)));
                    }
                    catch (IOException e)
                    {
                        // The exception is tagged in its Data dictionary and rethrown, so the
                        // constructor fails before subscribing.
                        e.Data.Add("CSVRecorder", "IOException occurred when trying to move files.");
                        throw;
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        e.Data.Add("CSVRecorder", "UnauthorizedAccessException occurred when trying to move file.");
                        throw;
                    }
                }
            }

            this.Controller = Controller;

            RecordName = Path.Combine(RecordLocation, FileName + DateTime.Now.ToString(dateFormat) + fileExtension);

            if (!File.Exists(RecordName))
            {
                // File.Create returns an open stream; disposing it right away leaves an empty file
                // for RecordData to append to.
                var stream = File.Create(RecordName);
                stream.Dispose();
            }

            List<string> FileList = Directory.GetFiles(RecordLocation, fileSearchPattern).ToList();

            if (FileList.Count > MaxDataFiles)
            {
                // With yy-MM-dd names an ordinal sort is chronological, so the oldest files come
                // first; with seven files, indexes 0 and 1 are deleted and five remain.
                FileList.Sort();
                for (int i = 0; i < FileList.Count - MaxDataFiles; i++)
                {
                    File.Delete(Path.Combine(RecordLocation, FileList[i]));
                }
            }

            // Subscription comes last, so a constructor that fails leaves no handler attached.
            Controller.NewDataAvailable += RecordData;
        }

        /// <summary>
        /// Row shape for CsvHelper; the Name attributes set the header texts, and time is kept as a
        /// preformatted string.
        /// </summary>
        public class DataToRecord
        {
            public string time { get; set; } = "";
            [Name("PrimaryMeter (Reading)")]
            public double reading { get; set; } = 0.0;
            [Name("PM_SetPoint")]
            public double setPoint { get; set; } = 0.0;
            [Name("JackPress")]
            public double jackPress { get; set; } = 0.0;
            [Name("LoopPress")]
            public double loopPress { get; set; } = 0.0;
            [Name("PlungSpeed")]
            public double plungSpeed { get; set; } = 0.0;
            [Name("PumpSpeed")]
            public double pumpSpeed { get; set; } = 0.0;
            [Name("ValveState")]
            public bool valveState { get; set; } = false;
        }

        /// <summary>
        /// Reused for every row; each event overwrites all of its fields before writing.
        /// </summary>
        DataToRecord data = new DataToRecord();

        private DateTime beginTime;
        private bool firstRecord = true;

        private void RecordData(object sender, EventArgs e)
        {
            if (firstRecord)
            {
                // The first event fixes the zero point, so the time column is milliseconds since
                // this instance's first record.
                beginTime = Controller.CurrentScanTime;
            }
            // The result is formatted with the current culture, not the invariant culture passed
            // to the CsvWriter.
            data.time = (Controller.CurrentScanTime - beginTime).TotalMilliseconds.ToString();
            data.reading = Controller.StandardReadingLbs;
            data.setPoint = Controller.SetPoint;
            data.jackPress = Controller.JackPress;
            data.loopPress = Controller.LoopPress;
            data.plungSpeed = Controller.PlungSpeed;
            data.pumpSpeed = Controller.PumpSpeed;
            data.valveState = Controller.ValveState;
            // The file is reopened in append mode for each event and closed by the using blocks,
            // so every row is flushed to disk before the handler returns.
            using (var stream = System.IO.File.Open(RecordName, System.IO.FileMode.Append))
            using (var csvFile = new StreamWriter(stream))
            using (var csv = new CsvWriter(csvFile, CultureInfo.InvariantCulture, false))
            {
                // The header is written only on this instance's first record, and only into an
                // empty file, so appending to an existing day's file adds no second header row.
                if (firstRecord && stream.Length == 0)
                {
                    csv.WriteHeader<DataToRecord>();
                    csv.NextRecord();
                }
                csv.WriteRecord(data);
                csv.NextRecord();
                firstRecord = false;
            }
        }
    }
}
