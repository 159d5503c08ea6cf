/*
 * Searches a list of spectra against a FASTA protein database, or against a reversed decoy copy
 * that it writes beside the FASTA file, and returns the merged peptide matches for each spectrum.
 * LoadDatabase checks the FASTA file and builds directory and file names from the digestion
 * settings. It counts the proteins and, if the gzip digest files for the blocks are not all
 * present, has DigestProteins cut the FASTA into blocks of MaxNumberOfProteins and digest them in
 * parallel tasks. LoadNextPart then loads one block (mass index plus matching FASTA proteins) into
 * the shared ChemicalData and advances CurrentPartition. Search removes precursor peaks,
 * optionally deisotopes, scores packages of spectra in parallel SpectrumProcessor2 tasks against
 * each block in turn and merges per-spectrum results in SaveToFile. After the last block,
 * CombineResults removes duplicate peptides; ChemicalData and the directory properties must be set
 * before Search is called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;
using System.IO.Compression;
using MSAmanda.Utils;

namespace MSAmanda.Core
{
    public class MSAmanda
    {
        /// <summary>
        /// MS1Tolerance goes to the spectrum processors; MS2Tolerance also sets the window in which
        /// RemovePrecursorPeaks removes precursor peaks.
        /// </summary>
        Tolerance MS1Tolerance;
        Tolerance MS2Tolerance;
        /// <summary>
        /// Passed to each processor and used by SaveToFile as the most distinct score keys kept per
        /// spectrum.
        /// </summary>
        int MaxRank;
        /// <summary>
        /// Chosen once in the constructor; it makes both LoadDatabase and every LoadNextPart call
        /// in Search use the reversed database.
        /// </summary>
        bool IsDecoy;
        /// <summary>
        /// Spectra per scoring package; Search treats -1 as 100.
        /// </summary>
        int PackageSize;
        /// <summary>
        /// Highest total count of water plus ammonia losses that RemovePrecursor tries.
        /// </summary>
        int MaxNumberNeutralLoss;
        /// <summary>
        /// Highest number of copies of a modification's neutral loss that RemovePrecursor subtracts
        /// from the precursor mass.
        /// </summary>
        int MaxNumberNeutralLossModifications;
        /// <summary>
        /// Number of '&gt;' headers in DatabaseName, set by LoadDatabase; it sets how many
        /// partition files are checked and written.
        /// </summary>
        int NrOfProteinsInDbFile = 0;
        /// <summary>
        /// While false, LoadDatabase counts proteins, checks or writes the digest files and loads
        /// the first partition.
        /// </summary>
        bool SearchAlreadyStarted = false;
        bool Deisotope;
        Random random = new Random();
        List<double> pickedMasses = new List<double>();
        public delegate void NotificationEventHandler(object sender, MessageEventArgs e);
        /// <summary>
        /// only necessary for next component in processing chain
        /// </summary>
        public double mzForSecondSearch { get; set; }
        /// <summary>
        /// When true (the constructor default), SaveToFile keeps nothing in identifications and
        /// CombineResults returns an empty list.
        /// </summary>
        public bool LowRAMMode { get; set; }
        /// <summary>
        /// Chemical Masses
        /// </summary>
        public ChemicalData ChemicalData { get; set; }

        /// <summary>
        /// Static, so across all instances in the process only one at a time counts proteins and
        /// checks for or writes digest files.
        /// </summary>
        private static object LockObject = new object();
        public event NotificationEventHandler MessageNotificationEvent;
        string FastaNeatName = "";
        /// <summary>
        /// Merged results keyed by the title returned from SaveToFile; entries grow as each
        /// partition is searched.
        /// </summary>
        Dictionary<string, Result> identifications = new Dictionary<string, Result>();

        private bool IsPartitionedSearch = true;
        /// <summary>
        /// Emptied of files or created by LoadDatabase.
        /// </summary>
        private string ScratchResultDirectory = "";
        /// <summary>
        /// Set by LoadDatabase to ExternDatabaseDirectory plus a subfolder named after the
        /// digestion settings; partition files live here.
        /// </summary>
        private string DatabaseDirectory = "";
        /// <summary>
        /// Partition files are named this prefix followed by the partition number, for example
        /// prefix + "0", prefix + "1".
        /// </summary>
        private string FastaFileNamePrefix = "";
        /// <summary>
        /// Proteins per partition, both for digestion and for reading FASTA blocks; the integer
        /// divisions on it require it to be above zero.
        /// </summary>
        private int MaxNumberOfProteins = -1;
        /// <summary>
        /// Number of the next partition LoadNextPart reads; LoadDatabase resets it to 0.
        /// </summary>
        private int CurrentPartition = -1;
        private HashSet<string> resultFiles = new HashSet<string>();

        /// <summary>
        /// Stores the search settings and copies the modification list to an array;
        /// DigestionFileName, ExternDatabaseDirectory, ExternScratchResultDirectory and
        /// ChemicalData are set through properties afterwards.
        /// </summary>
        public MSAmanda(string fastaFileName, string fastaFileNeatName, Enzyme enz, int missedCleavages, List<Spectrum> spectraToSearch, bool isDecoy, int maxRank, double maxPercentage, List<Modification> modifs, Tolerance ms1Tol, Tolerance ms2Tol, int maxNrProteins, bool deisotope, int packageSize, int maxNL, int maxNLModif)
        {
            this.DatabaseName = fastaFileName;
            this.Enzyme = enz;
            this.MissedCleavages = missedCleavages;
            this.Spectra = spectraToSearch;
            this.MaxNumberOfProteins = maxNrProteins;
            this.IsDecoy = isDecoy;
            this.MaxRank = maxRank;
            this.MaxPercentageOfUsedProcessors = maxPercentage;
            this.Modifications = modifs.ToArray();
            this.MS1Tolerance = ms1Tol;
            this.MS2Tolerance = ms2Tol;
            this.Deisotope = deisotope;
            this.PackageSize = packageSize;
            this.FastaNeatName = fastaFileNeatName;
            this.MaxNumberNeutralLoss = maxNL;
            this.MaxNumberNeutralLossModifications = maxNLModif;
            this.mzForSecondSearch = -1;
            this.LowRAMMode = true;
        }
       
        private List<Spectrum> Spectra { get; set; }
        private Enzyme Enzyme { get; set; }
        private Protein[] Proteins { get; set; }
        /// <summary>
        /// Maps a peptide mass from the digest file to every place it occurs (protein index, start,
        /// length) in the current target partition; LoadedMasses holds the same keys sorted.
        /// </summary>
        private Dictionary<double, List<DBIndex>> Indices { get; set; }
        private SortedSet<double> LoadedMasses { get; set; }
        private double MaxPercentageOfUsedProcessors
        {
            get;
            set;
        }

        private Modification[] Modifications { get; set; }
        private Protein[] DecoyProteins { get; set; }
        private Dictionary<double, List<DBIndex>> DecoyIndices { get; set; }
        private SortedSet<double> DecoyLoadedMasses { get; set; }
        private int MissedCleavages { get; set; }
        /// <summary>
        /// Path to external working directory for results
        /// </summary>
        public string ExternScratchResultDirectory { get; set; }
        /// <summary>
        /// Name of digested database
        /// </summary>
        public string DigestionFileName { get; set; }
        /// <summary>
        /// Path to FASTA database
        /// </summary>
        public string ExternDatabaseDirectory { get; set; }
        /// <summary>
        /// Name of FASTA database file
        /// </summary>
        private string DatabaseName { get; set; }
        /// <summary>
        /// Path of the decoy FASTA: the original path with "_reversed" inserted before the
        /// extension.
        /// </summary>
        private string RevDatabaseName { get; set; }
        /// <summary>
        /// Load proteins from database, digest proteins or load digested proteins from file
        /// </summary>
        /// <param name="isDecoy">True, if database is decoy</param>
        /// <returns></returns>
        private bool LoadDatabase(bool isDecoy)
        {
            // Any exception below is reported through NotifyMessage and rethrown, while a false
            // return covers a failed reversal, digestion or FASTA block read.
            try
            {
                // DigestionFileName is the stem of both the digest subfolder name and the
                // partition file prefix.
                string MyName = DigestionFileName;

                string extension = System.IO.Path.GetExtension(DatabaseName);
                string fullPath = Path.GetFullPath(DatabaseName);

                // A missing file is reported before a wrong extension; the extension test is exact
                // and case-sensitive, so only ".fasta" passes.
                if (!File.Exists(DatabaseName))
                {
                    throw new FileNotFoundException(String.Format("The FASTA file {0} cannot be found!", DatabaseName), DatabaseName);
                }
                else if (extension != ".fasta")
                {
                    throw new FileLoadException(String.Format("The file {0} is no fasta file!", DatabaseName));
                }
                else
                {
                    DatabaseDirectory = ExternDatabaseDirectory;
                    string enz = GetEnzymeName(Enzyme.Name);
                    // Digests are found again only when all of these settings match; for stem
                    // "db", 2 missed cleavages and an enzyme named "A/B" the folder starts
                    // "dbdigested2_A_B_", followed by cleavage sites and specificity.
                    string databaseSubDirectoryName = MyName + "digested" + MissedCleavages + "_" + enz + "_" + Enzyme.CleavageSites + "_" + Enzyme.Specificity;
                    // The prefix holds the partition size, so a stem "db" with 1000 proteins per
                    // partition gives files "db1000_0", "db1000_1", and a different size gives new
                    // files.
                    FastaFileNamePrefix = MyName + MaxNumberOfProteins + "_";
                    if (isDecoy)
                    {
                        // For "x.fasta" in some folder this gives "x_reversed.fasta" in the same
                        // folder.
                        RevDatabaseName = Path.Combine(System.IO.Path.GetDirectoryName(fullPath), System.IO.Path.GetFileNameWithoutExtension(fullPath) + "_reversed" + System.IO.Path.GetExtension(fullPath));
                        databaseSubDirectoryName = MyName + "_reversed" + "digested" + MissedCleavages + "_" + enz + "_" + Enzyme.CleavageSites + "_" + Enzyme.Specificity;
                        FastaFileNamePrefix = MyName + MaxNumberOfProteins + "_reversed_";
                        // create reversed database, if it is not available
                        if (!File.Exists(RevDatabaseName))
                        {
                            bool ok = ReverseDatabase(RevDatabaseName);
                            if (!ok)
                            {
                                return false;
                            }
                        }
                    }
                    DatabaseDirectory = Path.Combine(DatabaseDirectory, databaseSubDirectoryName);
                    IsPartitionedSearch = true;
                    ScratchResultDirectory = ExternScratchResultDirectory;
                    // Only files directly in the scratch directory are deleted; subdirectories
                    // stay.
                    if (Directory.Exists(ScratchResultDirectory))
                    {
                        foreach (string s in Directory.GetFiles(ScratchResultDirectory))
                        {
                            File.Delete(s);
                        }
                    }
                    else
                    {
                        Directory.CreateDirectory(ScratchResultDirectory);
                    }
                    IsPartitionedSearch = true;
                    CurrentPartition = 0;                    
                    resultFiles.Clear();
                    
                    // Fresh empty collections, so the Clear calls in LoadNextPart have objects to
                    // work on.
                    DecoyIndices = new Dictionary<double, List<DBIndex>>();
                    Indices = new Dictionary<double, List<DBIndex>>();
                    DecoyLoadedMasses = new SortedSet<double>();
                    LoadedMasses = new SortedSet<double>();
                    if (!SearchAlreadyStarted)
                    {
                        lock (LockObject)
                        {
                            // The count always comes from the target file; ReverseDatabase writes
                            // one header per input header, so a decoy file it wrote has the same
                            // count.
                            NrOfProteinsInDbFile = GetNrOfProteinsInFile(DatabaseName);
                            // check, if the database is already digested                   
                            bool dbFilesAvailable = CheckForDatabaseFiles();
                            if (!dbFilesAvailable)
                            {
                                if (isDecoy)
                                {
                                    NotifyMessage("     Loading decoy database");
                                    // DigestProteins only writes the partition files; the
                                    // collections are filled when LoadNextPart reads partition 0
                                    // below.
                                    if (!DigestProteins(DecoyIndices, DecoyLoadedMasses, RevDatabaseName))
                                    {
                                        return false;
                                    }
                                    NotifyMessage("     Loading decoy database done");
                                }
                                else
                                {
                                    NotifyMessage("     Loading database");
                                    if (!DigestProteins(Indices, LoadedMasses, DatabaseName))
                                    {
                                        return false;
                                    }
                                    NotifyMessage("     Loading database done");
                                }
                                // Resets to 0 so LoadNextPart starts from the first partition.
                                CurrentPartition = 0;
                            }
                        }
                        bool ok = true;
                        // Loads partition 0 into ChemicalData; its return value, whether more
                        // partitions may follow, is not needed here, only ok, which turns false
                        // when the FASTA block has an invalid sequence.
                        LoadNextPart(isDecoy, out ok);
                        if (!ok)
                        {                            
                            return false;
                        }
                    }                                                                        
                }               
                
            }
            catch (Exception e)
            {
                // The exception is rethrown after the message, so callers see exceptions rather
                // than false for these failures.
                NotifyMessage("Loading database failed.");
                throw e;
            }


            return true;
        }

        /// <summary>
        /// Counts every '&gt;' character in the file text; if the count is 0, for example when
        /// ReadToEnd throws, it counts lines starting with '&gt;' instead.
        /// </summary>
        private int GetNrOfProteinsInFile(string DatabaseName)
        {
            StreamReader streamReader = new StreamReader(DatabaseName);
            int rslt = 0;
            try
            {
                string text = streamReader.ReadToEnd();
                rslt = text.Count(c => c == '>');
            }
            catch (Exception e)
            {

            }
            streamReader.Close();
            if (rslt == 0)
            {
                streamReader = new StreamReader(DatabaseName);
                while (!streamReader.EndOfStream)
                {
                    string line = streamReader.ReadLine();
                    if (line.StartsWith(">"))
                    {
                        rslt++;
                    }
                }
                streamReader.Close();
            }
            return rslt;
        }

        /// <summary>
        /// Writes a decoy FASTA: each header becomes "&gt;REV_" plus the header text up to its
        /// first space, and each protein's lines are joined and written reversed on one line;
        /// "&gt;P1 desc" with lines "MK" and "LA" gives "&gt;REV_P1" and "ALKM".
        /// </summary>
        private bool ReverseDatabase(string decoyFileName)
        {
            // open normal file
            StreamReader streamReader = new StreamReader(DatabaseName);
            // open file for writing
            StreamWriter streamWriter = new StreamWriter(decoyFileName);
            try
            {
                string line = "";
                string seq = "";
                while ((line = streamReader.ReadLine())!=null)
                {
                    if (line.StartsWith(">"))
                    {
                        // The sequence collected so far belongs to the previous header, so it is
                        // written before the new header.
                        if (seq != "")
                        {
                            streamWriter.WriteLine(new string(seq.Reverse().ToArray()));
                            seq = "";
                        }
                        // A header without a space keeps all text after '>' as the decoy
                        // identifier.
                        int pos = line.IndexOf(' ');
                        if (pos==-1)
                        {
                            pos = line.Length;
                        }
                        string id = ">REV_"+line.Substring(1, pos-1);
                        streamWriter.WriteLine(id);
                    }
                    else
                    {
                        // Sequence lines are joined as they are, without changing case.
                        seq += line;
                    }
                }
                // The last protein has no following header, so it is written after the loop.
                if (seq != "")
                {
                    streamWriter.WriteLine(new string(seq.Reverse().ToArray()));
                }
                return true;
            }
            catch (Exception e)
            {
                NotifyMessage("Cannot create reverse database.");
                throw e;
            }
            finally
            {
                streamWriter.Close();
                streamReader.Close();
            }

        }

        /// <summary>
        /// Returns true only if DatabaseDirectory exists and every partition file prefix + 0 up to
        /// prefix + NrOfProteinsInDbFile / MaxNumberOfProteins exists; otherwise it deletes any of
        /// those files it finds and returns false, so digestion starts over.
        /// </summary>
        private bool CheckForDatabaseFiles()
        {
            if (!Directory.Exists(DatabaseDirectory))
            {
                return false;
            }
            bool dbFilesAvailable = false;
            // which FASTA files are already digested
            // loop while number of proteins in FASTA file greater than chunksize           
            // and load the digested proteins
            string path = Path.Combine(DatabaseDirectory, FastaFileNamePrefix);
            // For 2500 proteins and 1000 per partition this is 2, so files prefix+0, prefix+1 and
            // prefix+2 are checked.
            int useLessPartition = NrOfProteinsInDbFile / MaxNumberOfProteins;
            for (int towa = 0; towa <= useLessPartition; towa++)
            {
                // The flag here means at least one partition file is missing.
                if (!File.Exists(path + towa))
                {
                    dbFilesAvailable = true;
                    break;
                }
            }// for towa
            if (dbFilesAvailable)
            {
                for (int towa = 0; towa <= useLessPartition; towa++)
                {
                    string file = path + towa;
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }// for towa
            }
            return !dbFilesAvailable;
        }

        /// <summary>
        /// Replaces path separators so the enzyme name can be part of a folder name, for example
        /// "A/B" becomes "A_B".
        /// </summary>
        private string GetEnzymeName(string enzyme)
        {
            return enzyme.Replace('\\', '_').Replace('/', '_');
        }

        /// <summary>
        /// Fills the given collections from the gzip digest of partition CurrentPartition and reads
        /// the matching FASTA block; the protein indices in the digest are local to that block.
        /// moreFiles reports whether the digest file existed, and CurrentPartition advances either
        /// way.
        /// </summary>
        private List<Protein> LoadNextPart(Dictionary<double, List<DBIndex>> indices, SortedSet<double> loadedMasses, bool decoy, out bool moreFiles, out bool ok)
        {
            List<Protein> nextPartProteins = new List<Protein>();
            moreFiles = ReadInDigestedFile(Path.Combine(DatabaseDirectory, FastaFileNamePrefix + CurrentPartition), indices, loadedMasses);
            // Counted in proteins, not lines: with 1000 per partition, partition 2 reads proteins
            // 2001 to 3000; past the end of the file the block is empty.
            int startLine = MaxNumberOfProteins * CurrentPartition;
            ok = true;
            if (decoy)
            {
                nextPartProteins = ReadInFastaFile(RevDatabaseName, startLine, MaxNumberOfProteins, out ok);
            }
            else
            {
                nextPartProteins = ReadInFastaFile(DatabaseName, startLine, MaxNumberOfProteins, out ok);
            }
            CurrentPartition++;
            return nextPartProteins;
        }

        /// <summary>
        /// Loads the next partition into new collections, installs them on the target or decoy
        /// side, clears the other side and publishes the loaded side to ChemicalData; the returned
        /// moreFiles tells Search whether it got a partition to search.
        /// </summary>
        private bool LoadNextPart(bool isDecoy, out bool ok)
        {
            Dictionary<double, List<DBIndex>> indices = new Dictionary<double, List<DBIndex>>();
            SortedSet<double> loadedMasses = new SortedSet<double>();
            bool moreFiles = false;
            ok = true;
            List<Protein> nextPartProteins = LoadNextPart(indices, loadedMasses, isDecoy, out moreFiles, out ok);
            if (isDecoy)
            {
                DecoyIndices = indices;
                DecoyLoadedMasses = loadedMasses;
                DecoyProteins = nextPartProteins.ToArray();
                // The array made by ToArray still holds the proteins after the list is cleared.
                nextPartProteins.Clear();
                Indices.Clear();
                LoadedMasses.Clear();
                Proteins = null;
            }
            else
            {
                Indices = indices;
                LoadedMasses = loadedMasses;
                Proteins = nextPartProteins.ToArray();
                nextPartProteins.Clear();
                // DecoyIndices is checked for null here, as this branch only clears the decoy side
                // when it exists.
                if (DecoyIndices != null)
                {
                    DecoyIndices.Clear();
                    DecoyLoadedMasses.Clear();
                    DecoyProteins = null;
                }
            }
            // The processors read the partition through ChemicalData, so this swap is what makes
            // the next round of scoring use the new partition.
            if (isDecoy)
            {
                ChemicalData.Proteins = DecoyProteins;
                ChemicalData.Indices = DecoyIndices;
                ChemicalData.LoadedMasses = DecoyLoadedMasses;
            }
            else
            {
                ChemicalData.Proteins = Proteins;
                ChemicalData.Indices = Indices;
                ChemicalData.LoadedMasses = LoadedMasses;
            }
            return moreFiles;
        }

        /// <summary>
        /// Read in FASTA file
        /// </summary>
        /// <param name="fastaFileName"></param>
        /// <returns></returns>
        private List<Protein> ReadInFastaFile(string fastaFileName, int startLine, int length, out bool ok)
        {
            // proteinNr counts headers seen so far, so every line belongs to protein number
            // proteinNr; protein k is kept when startLine < k <= startLine + length.
            ok = true;
            StreamReader streamReader = new StreamReader(fastaFileName);
            try
            {
                List<Protein> tmpProteins = new List<Protein>();
                int proteinNr = 0;
                string line = "";
                string sequence = "";
                string identifier = "";
                while ((line = streamReader.ReadLine()) != null)
                {
                    if (line.StartsWith(">"))
                    {
                        proteinNr++;
                    }
                    // For startLine 1000 and length 1000, proteins 1001 to 2000 are kept and
                    // header 2001 ends the read.
                    if (proteinNr > startLine && proteinNr <= startLine + length)
                    {
                        if (line.StartsWith(">"))
                        {
                            if (sequence != "")
                            {
                                // save protein to list
                                if (Regex.IsMatch(sequence, "[^ARNDCEQGHILKMFPSTUWYVXBZJOU]"))
                                {
                                    NotifyMessage("Cannot parse fasta file at identifier " + identifier + ". Sequence error.");
                                    ok = false;
                                    return null;
                                }
                                Protein p = new Protein(sequence, identifier);
                                tmpProteins.Add(p);
                                sequence = "";
                            }
                            // parse ids
                            int separatorChar = line.IndexOfAny(new char[] { ' ', '|' }, 0);
                            if (separatorChar == -1)
                            {
                                identifier = line.Substring(1);
                            }
                            else
                            {
                                identifier = line.Substring(1, separatorChar - 1);
                                // the first separator can be in the id
                                int nr = identifier.IndexOfAny(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
                                while (nr == -1)
                                {
                                    separatorChar = line.IndexOfAny(new char[] { ' ', '|' }, separatorChar + 1);
                                    if (separatorChar == -1)
                                    {
                                        // no numbers in the id
                                        identifier = line.Substring(1);
                                        break;
                                    }
                                    identifier = line.Substring(1, separatorChar - 1);
                                    nr = identifier.IndexOfAny(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
                                }
                            }
                        }
                        else
                        {
                            // Sequence lines are upper-cased, so lower-case FASTA passes the
                            // character check.
                            sequence += line.ToUpper();
                        }
                    }
                    else if (proteinNr > startLine + length)
                    {
                        // The first header past the block ends reading; the protein collected so
                        // far is stored first.
                        if (sequence != "")
                        {
                            // save protein to list
                            Protein p = new Protein(sequence, identifier);
                            tmpProteins.Add(p);
                            sequence = "";
                        }
                        break;
                    }
                }
                // The last protein in the block, or in the file, has no following header and is
                // stored after the loop.
                if (sequence != "")
                {
                    // save protein to list
                    if (Regex.IsMatch(sequence, "[^ARNDCEQGHILKMFPSTUWYVXBZJOU]"))
                    {
                        NotifyMessage("Cannot parse fasta file at identifier " + identifier + ". Sequence error.");
                        ok = false;
                        return null;
                    }
                    Protein p = new Protein(sequence, identifier);
                    tmpProteins.Add(p);
                    sequence = "";
                }
                return tmpProteins;
            }
            catch (Exception e)
            {
                // Read errors set ok to false, report "Fasta file error" and rethrow; the finally
                // block closes the reader in every case.
                NotifyMessage("Fasta file error");
                ok = false;
                throw e;
            }
            finally
            {
                streamReader.Close();
            }            
        }

        /// <summary>
        /// Each line of the gzip file is
        /// "mass&lt;TAB&gt;proteinIndex,start,length,missedCleavages,changedAAs"; entries with
        /// equal masses are appended to one list under that mass. Returns false without touching
        /// the collections when the file does not exist, which is how the end of the partitions is
        /// found.
        /// </summary>
        private bool ReadInDigestedFile(string filename, Dictionary<double, List<DBIndex>> indices, SortedSet<double> loadedMasses)
        {
            if (!File.Exists(filename))
            {
                return false;
            }
            FileStream inFile = new FileStream(filename, FileMode.Open, FileAccess.Read);
            GZipStream GZipStream = new GZipStream(inFile, CompressionMode.Decompress, true);
            StreamReader streamReader = new StreamReader(GZipStream);            
            string line;
            while ((line = streamReader.ReadLine()) != null)
            {
                string[] dbEntry = line.Split(new char[] { '\t' });
                // Both '.' and ',' are turned into the current culture's decimal separator before
                // double.Parse, so "1234.56" parses as 1234.56 whether the culture uses a point or
                // a comma.
                string mass = dbEntry[0].Replace(".", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator);
                mass = mass.Replace(",", NumberFormatInfo.CurrentInfo.NumberDecimalSeparator);
                double key = double.Parse(mass);
                loadedMasses.Add(key);
                string[] values = dbEntry[1].Split(new char[] { ',' });
                DBIndex dbIndex = new DBIndex();
                dbIndex.ProteinIndex = int.Parse(values[0]);
                dbIndex.Start = int.Parse(values[1]);
                dbIndex.Length = int.Parse(values[2]);
                dbIndex.MissedCleavages= int.Parse(values[3]);
                dbIndex.ChangedAAs = values[4];
                if (indices.ContainsKey(key))
                {
                    indices[key].Add(dbIndex);
                }
                else
                {
                    List<DBIndex> dbValues = new List<DBIndex>();
                    dbValues.Add(dbIndex);
                    indices.Add(key, dbValues);
                }
            }
            // The GZipStream was opened with leaveOpen true, so the file stream is closed
            // separately.
            inFile.Close();
            GZipStream.Close();
            streamReader.Close();
            return true;
        }

        /// <summary>
        /// Reads the FASTA file block by block on the calling thread and starts one task per block
        /// that digests it and writes file prefix + block number; exceptions are reported and
        /// turned into false.
        /// </summary>
        private bool DigestProteins(Dictionary<double, List<DBIndex>> indices, SortedSet<double> loadedMasses, string dbName)
        {
            try
            {
                List<Protein> someProteins = new List<Protein>();
                int numberOfElementaryFiles = NrOfProteinsInDbFile / MaxNumberOfProteins;
                // Rounds up: 2500 proteins with 1000 per partition give 3 partition files.
                if (((double)NrOfProteinsInDbFile % (double)MaxNumberOfProteins) > 0d)
                {
                    numberOfElementaryFiles++;
                }
                // Parallel tasks are the floor of processor count times the allowed share, at
                // least 1; with 8 processors and 0.5 this is 4.
                double numberOfTasks = Environment.ProcessorCount * MaxPercentageOfUsedProcessors;
                int nrOfTasks = (int)Math.Floor(numberOfTasks);
                if (nrOfTasks == 0)
                {
                    nrOfTasks = 1;
                }
                // Never more tasks than partitions: 2500 proteins at 1000 each with 4 tasks gives
                // 3 tasks.
                if (NrOfProteinsInDbFile < MaxNumberOfProteins * nrOfTasks)
                {
                    nrOfTasks = NrOfProteinsInDbFile / MaxNumberOfProteins;
                    if ((NrOfProteinsInDbFile % MaxNumberOfProteins) > 0)
                    {
                        nrOfTasks++;
                    }
                }
                if (nrOfTasks == 0)
                {
                    nrOfTasks = 1;
                }
                Task[] tasks = new Task[nrOfTasks];
                // read in chunk of proteins (MaxProteinsForMemory)
                // loop while number of proteins in FASTA file greater than chunksize
                int taskPos = 0;
                bool ok = true;
                for (int batch = 0; batch < numberOfElementaryFiles; batch++)
                {
                    ok = true;
                    // A block with an invalid sequence stops the loop, and the method then returns
                    // false.
                    List<Protein> proteinsOfFasta = ReadInFastaFile(dbName, batch * MaxNumberOfProteins, MaxNumberOfProteins, out ok);                    
                    if (!ok)
                        break;
                    Task t;
                    {
                        // Declared inside the loop, so each task's lambda captures its own
                        // digester and block.
                        ProteinDigester digester = new ProteinDigester();
                        digester.Enzyme = Enzyme;
                        digester.Proteins = proteinsOfFasta.ToArray();
                        digester.SaveName = FastaFileNamePrefix + batch;
                        digester.PathToSave = DatabaseDirectory;
                        // Offset is the block's position in the whole file; the protein indices in the
                        // digest stay local to the block, matching the FASTA block that LoadNextPart reads later.
                        digester.Offset = batch * MaxNumberOfProteins;
                        digester.MissedCleavages = MissedCleavages;
                        // The digest uses the same mass type, monoisotopic or average, as the rest
                        // of the search.
                        digester.Mono = ChemicalData.UseMonoisotopicMass;

                        t = Task.Factory.StartNew(() => digester.DigestProteins());
                    }

                    tasks[taskPos] = t;
                    taskPos++;
                    // When every slot holds a running task, all are waited for before slots are
                    // reused, so at most nrOfTasks blocks are digested at once.
                    if (taskPos >= tasks.Length)
                    {
                        Task.WaitAll(tasks);
                        taskPos = 0;
                    }
                }// for , until <numberOfElementaryFiles
                if (ok)
                {
                    // Waits for the last round, which may fill only part of the slots; the other
                    // slots still hold finished tasks.
                    Task.WaitAll(tasks);
                }
                else
                {
                    return false;
                }
                return true;   
            }
            catch (Exception e)
            {
                NotifyMessage("Cannot digest database " + dbName);
                return false; 
            }
        }

        /// <summary>
        /// Wraps a sequence and identifier in a Protein and appends it to the given list.
        /// </summary>
        private static void SaveProtein(List<Protein> proteins, string sequence, string ID)
        {
            Protein protein = new Protein(sequence, ID);
            proteins.Add(protein);
        }

        /// <summary>
        /// Raises MessageNotificationEvent only when a handler is attached; NotifyMessage wraps a
        /// plain string for it.
        /// </summary>
        protected void OnNewMessage(MessageEventArgs e)
        {
            if (MessageNotificationEvent != null)
                MessageNotificationEvent(this, e);
        }

        public void NotifyMessage(string message)
        {
            MessageEventArgs e = new MessageEventArgs(message);
            OnNewMessage(e);
        }

        /// <summary>
        /// Returns null with ok false when the database or a later FASTA block fails to load;
        /// otherwise searches every partition in turn and returns CombineResults, which is empty in
        /// LowRAMMode.
        /// </summary>
        public List<Result> Search(out bool ok)
        {
            NotifyMessage("Searching " + Spectra.Count + " spectra in " + FastaNeatName + " database.");
            List<Result> toReturn = new List<Result>();
            ok = LoadDatabase(IsDecoy);
            if (!ok)
            {
                return null;
            }                
            List<SpectrumProcessor2> Processors = new List<SpectrumProcessor2>();
            Dictionary<int, int> taskToProcessorID = new Dictionary<int, int>();
            var cancellationTokenSource = new CancellationTokenSource();
            int packageSize = PackageSize;
            if (packageSize == -1)
            {
                packageSize = 100;
            }
            int nrOfbatches = 0;
            // Spectra.Count % packageSize below also needs a package size other than 0.
            if (packageSize > 0)
            {
                nrOfbatches = Spectra.Count / packageSize;
            }
            double numberOfTasks = Environment.ProcessorCount * MaxPercentageOfUsedProcessors;
            int nrOfTasks = (int)Math.Floor(numberOfTasks);
            if (nrOfTasks == 0)
            {
                nrOfTasks = 1;
            }
            // Rounds up: 250 spectra in packages of 100 give 3 batches.
            if (Spectra.Count % packageSize > 0)
            {
                nrOfbatches++;
            }
            // With fewer batches than tasks, the spectra are spread over more, smaller packages:
            // 250 spectra, size 100 and 8 tasks give size 31 and 9 batches (8 of 31 plus one of
            // 2); with no more spectra than tasks, the task count drops to the batch count
            // instead.
            if (nrOfbatches < nrOfTasks && Spectra.Count > nrOfTasks)
            {
                nrOfbatches = nrOfTasks;
                packageSize = Spectra.Count / nrOfbatches;
                if ((Spectra.Count % packageSize) > 0)
                {
                    nrOfbatches++;
                }
            }
            else if (nrOfbatches < nrOfTasks)
            {
                nrOfTasks = nrOfbatches;
            }
            bool ready = false;            
            // Runs once per Search call and changes each spectrum in place; the loop stops at the
            // first null entry.
            do
            {
                // deisotope & remove precursor
                foreach (Spectrum s in Spectra)
                {
                    if (s == null)
                    {
                        break;
                    }
                    RemovePrecursor(s, s.Charge);
                    if (Deisotope)
                    {
                        DeisotopeSpectrum(s, s.SpectrumId);
                    }
                }
            } while (false);
            // One round per partition; the partition in ChemicalData is replaced at the end of
            // each round.
            do
            {
                // create tasks
                Task<List<Result>>[] tasks = new Task<List<Result>>[nrOfTasks];
                // Every spectrum is repackaged in each round, since each partition must be
                // searched against all of them; a null entry ends the current package and is
                // skipped, and empty packages are dropped.
                List<List<Spectrum>> spectrumList = new List<List<Spectrum>>(nrOfbatches);
                IEnumerator<Spectrum> enumerator = Spectra.GetEnumerator();
                for (int bat = 0; bat <= nrOfbatches; bat++)
                {
                    int j = 0;
                    List<Spectrum> package = new List<Spectrum>();
                    while (j < packageSize && enumerator.MoveNext() && enumerator.Current != null)
                    {
                        j++;
                        package.Add(enumerator.Current);                        
                    }
                    if (package.Count > 0)
                    {
                        spectrumList.Add(package);
                    }
                }
                // Only the first tasks.Length packages get a processor and a task now; slots
                // beyond the number of packages stay null. All processors share ChemicalData and
                // so the current partition.
                for (int i = 0; i < tasks.Length; i++)
                {
                    if (i < spectrumList.Count)
                    {
                        SpectrumProcessor2 processor = new SpectrumProcessor2();
                        processor.mzForSecondSearch = mzForSecondSearch;
                        processor.MassToleranceMS1 = MS1Tolerance;
                        processor.MassToleranceMS2 = MS2Tolerance;
                        processor.MaxModifs = 3;
                        processor.MaxDynModifs = 4;
                        processor.PickingDepthMax = 10;
                        processor.PickingDepthMin = 1;
                        processor.WindowSize = 100;
                        processor.MaxNumberNeutralLoss = MaxNumberNeutralLoss;
                        processor.MaxNumberNeutralLossModifications = MaxNumberNeutralLossModifications;
                        processor.Modifications = Modifications;
                        processor.Spectra = spectrumList[i];
                        processor.MaxRank = MaxRank;                        
                        processor.ChemicalData = ChemicalData;
                        Task<List<Result>> t = Task<List<Result>>.Factory.StartNew(
                            () => { return processor.CalculateScores(cancellationTokenSource.Token); },
                            cancellationTokenSource.Token);
                        tasks[i] = t;
                        Processors.Add(processor);
                        // Maps task Id to slot, so when a task ends, its slot and processor are
                        // reused for the next package.
                        taskToProcessorID.Add(t.Id, i);
                    }
                }
                
                // Index of the next package not yet handed out; the first tasks.Length packages
                // are already running.
                int counter = tasks.Length;
                
                HashSet<int> processedTasks = new HashSet<int>();
                // Loops until a result has been collected for every package; each finished task's
                // Id goes into processedTasks so its results are stored once.
                while (processedTasks.Count < spectrumList.Count)
                {
                    Task<List<Result>>.WaitAny(tasks);
                    for (int i = 0; i < tasks.Length; i++)
                    {
                        if (tasks[i] != null)
                        {
                            Task<List<Result>> t = tasks[i];
                            if (t.Status == TaskStatus.RanToCompletion && (!processedTasks.Contains(t.Id)) && t.Result!=null)
                            {
                                processedTasks.Add(t.Id);
                                for (int resID = 0; resID < t.Result.Count;resID++ )
                                {
                                    Result r = t.Result[resID];
                                    if (r == null)
                                    {
                                        throw new Exception("result is null");
                                    }
                                    // Results with no scores are skipped, so every result passed
                                    // to SaveToFile has at least one score key.
                                    if (r.Scores.Count == 0)
                                    {
                                        continue;
                                    }
                                    string resultfilename = SaveToFile(r);
                                    resultFiles.Add(resultfilename);
                                }
                                // Hands the next waiting package to the same processor in a new
                                // task in the same slot; processorToUse is declared inside the
                                // loop, so the lambda keeps this slot's number.
                                if (counter < spectrumList.Count)
                                {
                                    int processorToUse = taskToProcessorID[t.Id];
                                    Processors[processorToUse].Spectra = spectrumList[counter];
                                    ++counter;
                                    Task<List<Result>> newtask = Task<List<Result>>.Factory.StartNew(
                                        () => { return Processors[processorToUse].CalculateScores(cancellationTokenSource.Token); },
                                            cancellationTokenSource.Token);
                                    tasks[i] = newtask;
                                    taskToProcessorID.Add(newtask.Id, i);
                                }
                            }
                            else if (t.Status == TaskStatus.Faulted || t.Result == null)
                            {
                                throw new Exception("Task failed " + t.Id, t.Exception);

                            }
                        }
                    }                    
                }
                
                for (int d = 0; d < tasks.Length; d++)
                {
                    tasks[d].Dispose();
                }                

                // load next part of database
                bool ok2 = true;
                // LoadNextPart returns false once the partition file it tried does not exist,
                // which means the partition searched in this round was the last; results are
                // combined then.
                if (!LoadNextPart(IsDecoy, out ok2))
                {
                    ready = true;                    
                    toReturn = CombineResults(resultFiles);
                }
                // A FASTA block that failed to parse aborts the whole search with null.
                if (!ok2)
                {                    
                    ok = false;
                    return null;
                }
            } while (!ready);
            return toReturn;
        }

        /// <summary>
        /// Returns the key a result is filed under: its SpectrumID, or the cleaned title when
        /// SpectrumID is empty. Only when LowRAMMode is off does it merge the result into
        /// identifications.
        /// </summary>
        private string SaveToFile(Result r)
        {
            string title = "";
            if (r.SpectrumID != "")
            {
                title = r.SpectrumID;
            }
            else
            {
                title = GetTitle(r.Title);
            }
            if (!LowRAMMode)
            {
                if (identifications.ContainsKey(title))
                {
                    // Peptide counts from different partitions are summed for the same spectrum.
                    identifications[title].NrPeptides += r.NrPeptides;
                    foreach (double key in r.Scores.Keys)
                    {
                        // The largest key currently kept; the entry is never empty because only
                        // results with scores get here.
                        double max = identifications[title].Scores.Keys.Max();
                        if (identifications[title].Scores.ContainsKey(key))
                        {
                            identifications[title].Scores[key].AddRange(r.Scores[key]);
                        }
                        else if (identifications[title].Scores.Keys.Count() < MaxRank)
                        {
                            identifications[title].Scores.Add(key, r.Scores[key]);
                        }
                        else if (max > key)
                        {
                            identifications[title].Scores.Remove(max);
                            identifications[title].Scores.Add(key, r.Scores[key]);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // The first result for a title is stored as the same object, so later merges
                    // change that Result instance.
                    identifications.Add(title, r);
                }
            }
            return title;
        }

        /// <summary>
        /// Replaces '=', '"' and ':' with '_' and cuts at the first space, so "x=1:2 y" becomes
        /// "x_1_2".
        /// </summary>
        private string GetTitle(string title)
        {
            string r = title.Replace("=", "_");
            r = r.Replace("\"", "_").Replace(":", "_");
            string substr = r;
            if (substr.Contains(" "))
            {
                substr = r.Substring(0, substr.IndexOf(' '));
            }
            return substr;
        }

        private List<Result> CombineResults(HashSet<string> partitionedResult)
        {
            List<Result> toReturn = new List<Result>();
            // In LowRAMMode nothing was kept by SaveToFile, so the list stays empty.
            if (LowRAMMode)
            {
                return toReturn;
            }            
            foreach (string title in identifications.Keys)
            {
                // A sorted dictionary, so the returned scores are ordered by key.
                SortedDictionary<double, List<Peptide>> tmpres = new SortedDictionary<double, List<Peptide>>();
                foreach (double key in identifications[title].Scores.Keys)
                {
                    if (identifications[title].Scores[key].Count() == 1)
                    {
                        Peptide p = identifications[title].Scores[key][0];
                        tmpres.Add(key, new List<Peptide>() { p });
                    }
                    else
                    {
                        // join identical scores
                        Dictionary<string, List<Peptide>> tmpPeptides = new Dictionary<string, List<Peptide>>();
                        List<Peptide> tmpPeps2 = new List<Peptide>();
                        foreach (Peptide p in identifications[title].Scores[key])
                        {
                            if (tmpPeptides.ContainsKey(p.Sequence))
                            {
                                bool hasAlreadyPeptide = false;

                                foreach (Peptide p2 in tmpPeptides[p.Sequence])
                                {
                                    // Protein indices and substitutions are exchanged both ways
                                    // even when p is later kept as a separate peptide.
                                    p2.ProteinDBIndices.UnionWith(p.ProteinDBIndices);
                                    p.ProteinDBIndices.UnionWith(p2.ProteinDBIndices);
                                    foreach (string k in p2.Substitutions.Keys)
                                    {
                                        if (!p.Substitutions.ContainsKey(k))
                                        {
                                            p.Substitutions.Add(k, p2.Substitutions[k]);
                                        }
                                    }
                                    foreach (string k in p.Substitutions.Keys)
                                    {
                                        if (!p2.Substitutions.ContainsKey(k))
                                        {
                                            p2.Substitutions.Add(k, p.Substitutions[k]);
                                        }
                                    }
                                    bool ContainsDifferentModif = false;
                                    for (int i = 0; i < p.Modifications.Length; i++)
                                    {
                                        // Modifications count as different only when both sides
                                        // are non-null and their IDs differ; null against non-null
                                        // counts as equal. The loop runs over p's modification
                                        // array and indexes p2 at the same positions.
                                        if (p.Modifications[i] != p2.Modifications[i] && p.Modifications[i] != null && p2.Modifications[i] != null && p.Modifications[i].ID != p2.Modifications[i].ID)
                                        {
                                            ContainsDifferentModif = true;
                                            break;
                                        }
                                    }
                                    if (!ContainsDifferentModif)
                                    {
                                        hasAlreadyPeptide = true;
                                    }                                    
                                }
                                // p is kept only if it differs in modification from every earlier
                                // peptide with its sequence.
                                if (!hasAlreadyPeptide)
                                {
                                    tmpPeptides[p.Sequence].Add(p);
                                    tmpPeps2.Add(p);
                                }
                            }
                            else
                            {
                                tmpPeps2.Add(p);
                                tmpPeptides.Add(p.Sequence, new List<Peptide>() { p });
                            }
                        }
                        tmpres.Add(key, tmpPeps2);
                    }
                }
                // A new Result carries the deduplicated scores and the stored spectrum data, with
                // the merge key as SpectrumID.
                Result r = new Result();
                r.NrPeptides = identifications[title].NrPeptides;
                r.Scores = tmpres;
                r.SpectrumID = title;
                r.Title = identifications[title].Title;
                r.Charge = identifications[title].Charge;
                r.MOverZ = identifications[title].MOverZ;
                r.RetentionTime = identifications[title].RetentionTime;
                toReturn.Add(r);
            }
            return toReturn;
        }

        /// <summary>
        /// Removes precursor peaks in place for the unmodified precursor mass and for masses
        /// lowered by water, ammonia and modification neutral losses, each with its isotope peaks.
        /// </summary>
        private Spectrum RemovePrecursor(Spectrum currentSpectrum, int charge)
        {
            // Isotope peaks to remove grow with mass: 3 below 1000, one more per 1000 up to 10
            // from 7000; 2500 gives 5.
            int nrOfPrecursorIsotopes = 0;
            if (currentSpectrum.UnchargedPepMass >= 7000)
            {
                nrOfPrecursorIsotopes = 10;
            }
            else if (currentSpectrum.UnchargedPepMass >= 6000)
            {
                nrOfPrecursorIsotopes = 9;
            }
            else if (currentSpectrum.UnchargedPepMass >= 5000)
            {
                nrOfPrecursorIsotopes = 8;
            }
            else if (currentSpectrum.UnchargedPepMass >= 4000)
            {
                nrOfPrecursorIsotopes = 7;
            }
            else if (currentSpectrum.UnchargedPepMass >= 3000)
            {
                nrOfPrecursorIsotopes = 6;
            }
            else if (currentSpectrum.UnchargedPepMass >= 2000)
            {
                nrOfPrecursorIsotopes = 5;
            }
            else if (currentSpectrum.UnchargedPepMass >= 1000)
            {
                nrOfPrecursorIsotopes = 4;
            }
            else
            {
                nrOfPrecursorIsotopes = 3;
            }
            
            int maxNumberOfModifications = MaxNumberNeutralLossModifications;
            int maxNumberOfLosses = MaxNumberNeutralLoss;
            double O = ChemicalUtils.Chemicals["O"].MonoMass;
            double H = ChemicalUtils.Chemicals["H"].MonoMass;
            double N = ChemicalUtils.Chemicals["N"].MonoMass;
            if (!ChemicalData.UseMonoisotopicMass)
            {
                O = ChemicalUtils.Chemicals["O"].AvgMass;
                H = ChemicalUtils.Chemicals["H"].AvgMass;
                N = ChemicalUtils.Chemicals["N"].AvgMass;
            }
            // Water and ammonia masses from element masses, monoisotopic or average to match
            // ChemicalData.
            double h2o = 2 * H + O;
            double nh3 = 3 * H + N;
            foreach (Modification modif in Modifications)
            {
                if (modif.NeutralLosses != null && modif.NeutralLosses.Length > 0)
                {
                    for (int i = 0; i < modif.NeutralLosses.Length; i++)
                    {
                        // Subtracts the loss 1 to maxNumberOfModifications times, each combined
                        // with every water and ammonia count whose total is at most
                        // maxNumberOfLosses; with 1 allowed loss the pairs are (0,0), (0,1) and
                        // (1,0).
                        for (int modNumber = 1; modNumber <= maxNumberOfModifications; modNumber++)
                        {
                            for (int numH2O = 0; numH2O <= maxNumberOfLosses; numH2O++)
                            {
                                for (int numNH3 = 0; numNH3 <= maxNumberOfLosses - numH2O; numNH3++)
                                {
                                    double expMass = currentSpectrum.UnchargedPepMass - modif.NeutralLosses[i] * modNumber - numH2O * h2o - numNH3 * nh3;
                                    // Masses at or below 0 after losses are skipped.
                                    if (expMass > 0.0)
                                    {
                                        RemovePrecursorPeaks(currentSpectrum, expMass, nrOfPrecursorIsotopes);
                                    }
                                }
                            }                            
                            // A zero loss gives the same mass for every count, so only one count
                            // is tried.
                            if (modif.NeutralLosses[i] == 0.0)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Modifications without neutral losses still have the plain water and ammonia
                    // combinations removed, once for each such modification.
                    for (int numH2O = 0; numH2O <= maxNumberOfLosses; numH2O++)
                    {
                        for (int numNH3 = 0; numNH3 <= maxNumberOfLosses - numH2O; numNH3++)
                        {
                            double expMass = currentSpectrum.UnchargedPepMass - numH2O * h2o - numNH3 * nh3;
                            if (expMass > 0.0)
                            {
                                RemovePrecursorPeaks(currentSpectrum, expMass, nrOfPrecursorIsotopes);
                            }
                        }
                    }
                }
            }
            // Without modifications the loop above does nothing, so the plain water and ammonia
            // combinations are handled here.
            if (Modifications.Length == 0)
            {
                for (int numH2O = 0; numH2O <= maxNumberOfLosses; numH2O++)
                {
                    for (int numNH3 = 0; numNH3 <= maxNumberOfLosses - numH2O; numNH3++)
                    {
                        double expMass = currentSpectrum.UnchargedPepMass - numH2O * h2o - numNH3 * nh3;
                        if (expMass > 0.0)
                        {
                            RemovePrecursorPeaks(currentSpectrum, expMass, nrOfPrecursorIsotopes);
                        }
                    }
                }
            }
            return currentSpectrum;
        }

        /// <summary>
        /// For isotope i from 0 to nrIsotopes, computes the m/z of unchargedMass plus i times the
        /// mass of ChemicalUtils.Chemicals["i"] at the spectrum charge and removes at most one peak
        /// within the MS2 tolerance window of it. Peaks and Masses are changed together.
        /// </summary>
        private void RemovePrecursorPeaks(Spectrum currentSpectrum, double unchargedMass, int nrIsotopes)
        {
            double h = ChemicalUtils.Chemicals["i"].MonoMass;
            if (!ChemicalData.UseMonoisotopicMass)
            {
                h = ChemicalUtils.Chemicals["i"].AvgMass;
            }
            for (int i = 0; i <= nrIsotopes; i++)
            {
                double mz = ChemicalUtils.CalculatePrecursorMassToCharge(currentSpectrum.Charge, unchargedMass + i * h, ChemicalData.UseMonoisotopicMass);
                if (mz > 0)
                {
                    double lowerBound = ChemicalUtils.CalculateLowerBound(mz, MS2Tolerance);
                    double upperBound = ChemicalUtils.CalculateUpperBound(mz, MS2Tolerance);
                    SortedSet<double> between = currentSpectrum.Masses.GetViewBetween(lowerBound, upperBound);
                    // remove that precursor
                    if (between.Count == 1)
                    {
                        int key = ChemicalUtils.CalculateIndex(between.Min);
                        if (currentSpectrum.Peaks.ContainsKey(key))
                        {
                            currentSpectrum.Peaks.Remove(key);
                            currentSpectrum.Masses.Remove(between.Min);
                        }
                    }
                    else if (between.Count == 0)
                    {
                        return;
                    }
                    else
                    {
                        // find nearest mass in bounds
                        double toSearch = (lowerBound + upperBound) / 2.0;
                        double result = 0.0;
                        double currentDist = 100.0;
                        foreach (double d in between)
                        {
                            double tmp = d;
                            double dist = Math.Abs(toSearch - tmp);
                            if (dist < currentDist)
                            {
                                result = tmp;
                                currentDist = dist;
                            }
                        }
                        int key = ChemicalUtils.CalculateIndex(result);
                        if (currentSpectrum.Peaks.ContainsKey(key))
                        {
                            currentSpectrum.Peaks.Remove(key);
                            currentSpectrum.Masses.Remove(result);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merges isotope peaks into their first peak, summing intensities: one pass at charge 1,
        /// or passes at charge 2 and then 1 when the spectrum charge is above 2. Each pass builds
        /// new collections, which replace Peaks and Masses at the end.
        /// </summary>
        public static Spectrum DeisotopeSpectrum(Spectrum currentSpectrum, int spectrumID)
        {
            Dictionary<int, double> deisotopedpeaks = currentSpectrum.Peaks;
            SortedSet<double> deisotopedmasses = currentSpectrum.Masses;
            double currentMass = 0.0;
            // Holds the summed intensity of the current group, not a mass.
            double oldMass = 0.0;
            bool wasIsotopePeak = false;

            int MaxPeakCount = currentSpectrum.Charge > 2 ? 2 : 1;
            for (int charge = MaxPeakCount; charge > 0; charge--)
            {
                Dictionary<int, double> peaks = new Dictionary<int, double>(currentSpectrum.Peaks.Keys.Count);
                SortedSet<double> masses = new SortedSet<double>();
                currentMass = 0.0;
                oldMass = 0.0;
                wasIsotopePeak = false;
                foreach (double mz in deisotopedmasses)
                {
                    int key = ChemicalUtils.CalculateIndex(mz);
                    // Each mass must have an entry in Peaks under its CalculateIndex key.
                    double value = deisotopedpeaks[key];
                    if (currentMass > 0.0)
                    {
                        double mzDelta = 1.0 / (charge * 1.0);
                        Tolerance tol = new Tolerance(0.005, "DA");

                        double lowerBound = ChemicalUtils.CalculateLowerBound(mz, tol);
                        double upperBound = ChemicalUtils.CalculateUpperBound(mz, tol);
                        bool hasFoundNextIsotope = false;
                        // Peaks in a group must lie 1/charge or 2/charge above the group's first
                        // peak within the 0.005 "DA" tolerance and have less intensity than the
                        // group's sum; the 2/charge step is only tried once an isotope was found.
                        // At charge 1, peaks 500 (100), 501 (60), 502 (30), 503 (10) give 500 with
                        // 190 and 503 with 10.
                        for (int i = 1; i < 3; i++)
                        {
                            double isotope = currentMass + i * mzDelta;
                            if (isotope > lowerBound && isotope < upperBound && oldMass > value)
                            {
                                oldMass += value;
                                hasFoundNextIsotope = true;
                                wasIsotopePeak = true;
                                break;
                            }
                            else if (!wasIsotopePeak)
                            {
                                break;
                            }
                        }
                        // No isotope match closes the group: its sum is stored at the first peak's
                        // key, added to an existing entry if two masses share that key, and the
                        // current peak starts a new group.
                        if (!hasFoundNextIsotope)
                        {
                            wasIsotopePeak = false;
                            int key2 = ChemicalUtils.CalculateIndex(currentMass);
                            if (peaks.ContainsKey(key2))
                            {
                                peaks[key2] += oldMass;
                            }
                            else
                            {
                                peaks.Add(key2, oldMass);
                                masses.Add(currentMass);
                            }
                            currentMass = mz;
                            oldMass = value;
                        }
                    }
                    else
                    {
                        currentMass = mz;
                        oldMass = value;
                    }
                }
                // The last open group is stored after the loop; with no peaks the pass adds an
                // entry at mass 0.0 with intensity 0.
                int key3 = ChemicalUtils.CalculateIndex(currentMass);
                peaks.Add(key3, oldMass);
                masses.Add(currentMass);


                // The next, lower-charge pass works on this pass's output.
                deisotopedmasses = masses;
                deisotopedpeaks = peaks;
            }
            currentSpectrum.Peaks = deisotopedpeaks;
            currentSpectrum.Masses = deisotopedmasses;
            return currentSpectrum;
        }        
    }
}
