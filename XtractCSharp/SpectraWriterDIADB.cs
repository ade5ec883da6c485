/*
 * Collects spectra in memory and, when Finish runs, writes them sorted by scan number as binary
 * peak records to a .diapeaks file. It also indexes each record's byte range in a SQLite database
 * named dia.infos in the output folder. Write only normalizes MS2 charge ranges and caches the
 * spectrum, so nothing reaches disk before Finish. Finish gets or creates the raw file's ID in
 * RawInfosMini, deletes that ID's old MSInfos rows and inserts one row per spectrum in a
 * transaction. Setting RawFilePath removes any .xtract flag file, and Finish creates it again once
 * both outputs are written.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data.SQLite;

namespace XtractCSharp
{
    public class SpectraWriterDIADB
    {
        public const string cmdDeleteTextWithRawID = "DELETE From MSInfos Where RawID=@RawID;";
        public bool isOpen;
        public RawInfo rawInfo;
        /// <summary>
        /// Must be set before Write gets an MS2 spectrum with no charge while pars.diaFlag is on,
        /// because Write then reads its windowSeries by the spectrum's seriesID.
        /// </summary>
        public RawExpInfo currentRawExpInfo;
        public Params pars;
        private string _rawFilePath = "";
        /// <summary>
        /// The setter runs SplitPath on the new path to get outputPath and pureFileName, and a
        /// non-empty pars.OutputPath then replaces the directory. Any error from the flag delete is
        /// swallowed. It reads pars, so pars must already be assigned before the first set.
        /// </summary>
        public string RawFilePath
        {
            get { return _rawFilePath; }
            set
            {
                _rawFilePath = value;
                Tuple<string, string> a = SplitPath(_rawFilePath);
                outputPath = a.Item1;
                pureFileName = a.Item2;
                if (pars.OutputPath.Length > 0)
                {
                    outputPath = pars.OutputPath;
                }
                string completed_flag_file = Path.Combine(outputPath, this.pureFileName + ".xtract");
                try
                {
                    if (File.Exists(completed_flag_file))
                    {
                        File.Delete(completed_flag_file);
                    }
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Stays -1 until Finish looks up the RawInfosMini row, and Finish throws if no row is
        /// found.
        /// </summary>
        public int rawID = -1;
        public string pureFileName = "";
        public string outputPath = "";
        /// <summary>
        /// Raw files written to the same output folder share this one SQLite file, and their rows
        /// are kept apart by RawID.
        /// </summary>
        public string dbFPath = "";
        public string diapeaksFPath = "";
        /// <summary>
        /// Holds every spectrum passed to Write until Finish writes them all. Close and Drop leave
        /// it unwritten.
        /// </summary>
        List<MS> msCache;

        public SpectraWriterDIADB(string rawFilePath, Params _pars, RawInfo _rawinfo)
        {
            isOpen = true;
            this.pars = _pars;
            this.rawInfo = _rawinfo;
            // Assigned after pars so the setter can read pars.OutputPath. The setter also fills
            // outputPath and pureFileName, which the two paths below are built from.
            RawFilePath = rawFilePath;
            msCache = new List<MS>();

            this.diapeaksFPath = Path.Combine(outputPath, this.pureFileName + ".diapeaks");
            this.dbFPath = Path.Combine(outputPath, "dia.infos");
        }

        ~SpectraWriterDIADB()
        {
            Close();
        }

        /// <summary>
        /// Finish opens and closes its own writer and connection, so there is no handle to release
        /// here and this only clears isOpen.
        /// </summary>
        public void Close()
        {
            if (isOpen)
            {
                isOpen = false;
            }
        }

        /// <summary>
        /// The cached spectra are never written and no .xtract flag is created.
        /// </summary>
        public void Drop()
        {
            Close();
        }

        public static string cmdCreateRawInfosMiniText = @"CREATE TABLE IF NOT EXISTS 'RawInfosMini' (
	        'ID'	INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
	        'ExpGroupID'	INTEGER,
	        'ReplicateID'	INTEGER,
	        'RawName'	TEXT NOT NULL UNIQUE
        );";

        public static string cmdInsertRawInfosMiniText = "INSERT OR IGNORE INTO RawInfosMini (RawName, ExpGroupID, ReplicateID) VALUES (@RawName, 0, 0);";

        public static string cmdQueryRawInfosMiniText = "SELECT ID, RawName From RawInfosMini Where RawName=@RawName;";

        public static string cmdDeleteRawInfosMiniText = "DELETE From RawInfosMini Where RawName=@RawName;";

        public static string cmdCreateText = @"CREATE TABLE IF NOT EXISTS 'MSInfos' (
	        'ScanNo'	INTEGER NOT NULL,
	        'RawID'	INTEGER NOT NULL,
	        'CycleNo'	INTEGER,
	        'SeriesID'	INTEGER,
	        'WinNo'	INTEGER,
	        'ExpID'	INTEGER,
	        'PrecursorScan'	INTEGER,
	        'RetTime'	REAL,
	        'IonInjectionTime'	REAL,
	        'NumberofPeaks'	INTEGER,
	        'StartPos'	INTEGER,
	        'EndPos'	INTEGER,
	        PRIMARY KEY('ScanNo','RawID')
        );";

        public static string cmdInsertText = "REPLACE INTO 'MSInfos' (ScanNo, RawID, CycleNo, SeriesID, WinNo, ExpID, PrecursorScan, RetTime, IonInjectionTime, NumberofPeaks, StartPos, EndPos) "
                + "VALUES (@ScanNo, @RawID, @CycleNo, @SeriesID, @WinNo, @ExpID, @PrecursorScan, @RetTime, @IonInjectionTime, @NumberofPeaks, @StartPos, @EndPos);";


        public static List<string> cmdCreateIndexTexts = new List<string> {"CREATE INDEX IF NOT EXISTS 'RawIDIndex_MSInfos' ON 'MSInfos' (\n\t            'RawID'\n            );"};
        public static List<string> cmdDropIndexTexts = new List<string> {"DROP INDEX IF EXISTS 'RawIDIndex_MSInfos';"};



        public void Finish()
        {
            List<MSInfo> msInfoList = new List<MSInfo>();
            // Sorting by scanNo fixes the record order in .diapeaks whatever order Write received
            // the spectra in. List.Sort is not stable, so spectra with equal scan numbers may come
            // out in any order.
            msCache.Sort((MS a, MS b) => a.scanNo.CompareTo(b.scanNo));

            // FileMode.Create truncates any .diapeaks file left by an earlier run.
            using (BinaryWriter w = new BinaryWriter(File.Open(diapeaksFPath, FileMode.Create)))
            {
                for (int i = 0; i < msCache.Count; i++)
                {
                    // startpos and endpos bracket each record in bytes. If scanNo and PeakNum are
                    // 4-byte ints, a first spectrum with 10 peaks takes 4+4+80+40 = 128 bytes,
                    // giving StartPos 0 and EndPos 128, and the next record starts at 128.
                    long startpos = w.BaseStream.Position;
                    WriteSpectrumDIAPeaks(msCache[i], w);
                    long endpos = w.BaseStream.Position;
                    if (msCache[i].spectrumType == SpectrumType.MS1)
                    {
                        msInfoList.Add(GetMSInfoFromMS(msCache[i], startpos, endpos));
                    }
                    else
                    {
                        // The as cast gives this call the static type TandemMS, which selects that
                        // overload. Every non-MS1 spectrum must therefore be a TandemMS, or the
                        // overload receives null and throws when reading it.
                        msInfoList.Add(GetMSInfoFromMS(msCache[i] as TandemMS, startpos, endpos));
                    }
                }
            }
            // The index rows are written only after .diapeaks is complete and closed. A failure
            // from here on leaves the new .diapeaks beside old or missing MSInfos rows.
            using (SQLiteConnection dbcon = new SQLiteConnection("data source=" + dbFPath))
            {
                dbcon.Open();
                using (SQLiteCommand cmd = dbcon.CreateCommand())
                {
                    cmd.CommandText = cmdCreateText;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = cmdCreateRawInfosMiniText;
                    cmd.ExecuteNonQuery();

                    // RawName is unique, so a rerun keeps the row and the ID of its first run.
                    cmd.CommandText = cmdInsertRawInfosMiniText;
                    cmd.Parameters.AddWithValue("@RawName", pureFileName);
                    cmd.ExecuteNonQuery();

                    foreach (string t in cmdDropIndexTexts)
                    {
                        cmd.CommandText = t;
                        cmd.ExecuteNonQuery();
                    }
                }

                using (SQLiteCommand cmd = dbcon.CreateCommand())
                {
                    cmd.CommandText = cmdQueryRawInfosMiniText;
                    cmd.Parameters.AddWithValue("@RawName", pureFileName);
                    using (SQLiteDataReader sr = cmd.ExecuteReader())
                    {
                        // Reset to -1 so a value from an earlier Finish cannot pass the check
                        // below when the query returns no row.
                        rawID = -1;
                        while (sr.Read())
                        {
                            // RawName is UNIQUE, so at most one row can match and the loop sets
                            // rawID at most once.
                            if ((string)sr["RawName"] == pureFileName)
                            {
                                rawID = Convert.ToInt32(sr["ID"]);
                            }
                        }
                        if(rawID == -1)
                        {
                            throw new Exception("Cannot find rawName in db");
                        }
                    }
                }

                using (SQLiteCommand cmd = dbcon.CreateCommand())
                {
                    // Deleting first means a rerun with fewer scans leaves no rows from the
                    // earlier run. REPLACE alone would only overwrite rows with a matching ScanNo
                    // and RawID.
                    cmd.CommandText = cmdDeleteTextWithRawID;
                    cmd.Parameters.AddWithValue("@RawID", rawID);
                    cmd.ExecuteNonQuery();
                }


                using (SQLiteCommand cmd = dbcon.CreateCommand())
                {
                    // All inserts share one transaction, so either every MSInfos row for this raw
                    // file is committed or, if an insert throws, the uncommitted transaction is
                    // rolled back on dispose.
                    using(SQLiteTransaction tran = dbcon.BeginTransaction())
                    {
                        cmd.Transaction = tran;
                        {
                            for (int i = 0; i < msInfoList.Count; i++)
                            {
                                cmd.CommandText = cmdInsertText;
                                cmd.Parameters.AddWithValue("@ScanNo", msInfoList[i].scanNo);
                                cmd.Parameters.AddWithValue("@RawID", rawID);
                                cmd.Parameters.AddWithValue("@CycleNo", msInfoList[i].cycleNo);
                                cmd.Parameters.AddWithValue("@SeriesID", msInfoList[i].seriesID);
                                cmd.Parameters.AddWithValue("@WinNo", msInfoList[i].windowNo);
                                cmd.Parameters.AddWithValue("@ExpID", msInfoList[i].expID);
                                cmd.Parameters.AddWithValue("@PrecursorScan", msInfoList[i].precursorScan);
                                cmd.Parameters.AddWithValue("@RetTime", msInfoList[i].retentionTime);
                                cmd.Parameters.AddWithValue("@IonInjectionTime", msInfoList[i].ionInjectionTime);
                                cmd.Parameters.AddWithValue("@NumberofPeaks", msInfoList[i].numberOfPeaks);
                                cmd.Parameters.AddWithValue("@StartPos", msInfoList[i].startPos);
                                cmd.Parameters.AddWithValue("@EndPos", msInfoList[i].endPos);
                                cmd.ExecuteNonQuery();
                            }
                        }
                        tran.Commit();
                    }
                }
                dbcon.Close();
            }


            // The flag is created only after the database commit, so its presence means both
            // outputs were finished. A failure to create it is ignored.
            string completed_flag_file = Path.Combine(outputPath, this.pureFileName + ".xtract");
            try
            {
                File.Create(completed_flag_file).Dispose();
            }
            catch(Exception)
            { }
            Utils.MyInfo("Output Files Completed!");
        }

        /// <summary>
        /// Returns the directory with its trailing separator and the file name without its last
        /// extension. "C:\data\run.01.raw" gives ("C:\data\", "run.01"), and a path with no
        /// separator gives an empty directory.
        /// </summary>
        public static Tuple<string, string> SplitPath(string fpath)
        {
            // Backslash wins over slash when both are present. A dot inside a directory name is
            // not taken as the file name's extension.
            int i = fpath.Contains("\\") ? fpath.LastIndexOf('\\') + 1 : fpath.Contains("/") ? fpath.LastIndexOf('/') + 1 : 0;
            int j = fpath.LastIndexOf('.') >= i ? fpath.LastIndexOf('.') : fpath.Length;
            return Tuple.Create<string, string>(fpath.Substring(0, i), fpath.Substring(i, j - i));
        }
        /// <summary>
        /// An MS2 spectrum whose upperCharge is 0 or less gets the single default charge of its DIA
        /// window series when pars.diaFlag is on. Otherwise it gets the range pars.lowerCharge to
        /// pars.upperCharge.
        /// </summary>
        public void Write(MS spec)
        {
            if (spec.spectrumType == SpectrumType.MS2)
            {
                if ((spec as TandemMS).upperCharge <= 0)
                {
                    if (this.pars.diaFlag)
                    {
                        (spec as TandemMS).lowerCharge = (spec as TandemMS).upperCharge = this.currentRawExpInfo.windowSeries[spec.seriesID].defaultCharge;
                    }
                    else
                    {
                        (spec as TandemMS).lowerCharge = pars.lowerCharge;
                        (spec as TandemMS).upperCharge = pars.upperCharge;
                    }
                }
                // For negative polarity the range is negated and swapped so lowerCharge stays the
                // smaller value, so 2..4 becomes -4..-2. Nothing here stops a second flip, so a
                // spectrum must pass through Write only once.
                if (!spec.polarity)
                {
                    int tmp = (spec as TandemMS).lowerCharge;
                    (spec as TandemMS).lowerCharge = -(spec as TandemMS).upperCharge;
                    (spec as TandemMS).upperCharge = -tmp;
                }
            }
            this.msCache.Add(spec);
        }

        /// <summary>
        /// windowNo is found through rawInfo.expInfos by expID and then winIDs by seriesID, so both
        /// indices must be valid there. Convert.ToInt16 throws OverflowException for values outside
        /// -32768..32767.
        /// </summary>
        public MSInfo GetMSInfoFromMS(TandemMS spec, long startPos, long endPos)
        {
            return new MSInfo
            {
                scanNo = spec.scanNo,
                cycleNo = spec.cycleNo,
                windowNo = Convert.ToInt16(this.rawInfo.expInfos[spec.expID].winIDs[spec.seriesID]),
                seriesID = Convert.ToInt16(spec.seriesID),
                expID = Convert.ToInt16(spec.expID),
                precursorScan = spec.precursorScan,
                retentionTime = spec.retentionTime,
                ionInjectionTime = spec.ionInjectionTime,
                numberOfPeaks = spec.PeakNum,
                startPos = startPos,
                endPos = endPos
            };
        }
        /// <summary>
        /// An MS1 spectrum has no series, window or precursor, so these are stored as -1.
        /// </summary>
        public MSInfo GetMSInfoFromMS(MS spec, long startPos, long endPos)
        {
            return new MSInfo
            {
                scanNo = spec.scanNo,
                cycleNo = spec.cycleNo,
                seriesID = -1,
                windowNo = -1,
                expID = Convert.ToInt16(spec.expID),
                precursorScan = -1,
                retentionTime = spec.retentionTime,
                ionInjectionTime = spec.ionInjectionTime,
                numberOfPeaks = spec.PeakNum,
                startPos = startPos,
                endPos = endPos
            };
        }

        /// <summary>
        /// Each record holds scanNo, PeakNum, all masses as doubles, then all intensities as 4-byte
        /// floats. A reader can split the record only if both lists hold PeakNum values.
        /// </summary>
        public void WriteSpectrumDIAPeaks(MS spec, BinaryWriter writer)
        {
            writer.Write(spec.scanNo);
            writer.Write(spec.PeakNum);
            foreach (double mass in spec.masses)
                writer.Write(mass);
            foreach (float intensity in spec.intensities)
                writer.Write(intensity);
        }
    }
}
