/*
 * Collects the outputs of one workflow run in a fresh folder. That folder holds three
 * tab-separated CSV streams (identified peptides, the result table and non-identified peptides),
 * an appended error log, alignment-point files and peak plots drawn through R with ggplot2. The
 * constructor creates the folder and writers before starting R, so a failed R start can already be
 * logged to Error.txt there. The identified-peptides writer is guarded by its own mutex.
 * PrintTable closes the table writer, and Cleanup flushes and closes whatever writers are still
 * set. R calls from all instances are serialised on one static mutex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using GARSANO.Peakjuggler.Utils.FileTypes;
using RDotNet;

namespace GARSANO.Peakjuggler.Utils.Output {
    public class StatisticOutputWriter {
        private static StatisticOutputWriter _instance;
        /// <summary>
        /// Writer for the identified-peptides file, shared between threads through _identMutex.
        /// </summary>
        private StreamWriter _sw1;
        /// <summary>
        /// Writer for the table file; PrintTable sets it to null after closing it, so Cleanup skips
        /// it.
        /// </summary>
        private StreamWriter _sw2;
        private StreamWriter _sw3;
        /// <summary>
        /// Stays null if R setup fails before GetInstance returns; PlotPeak then fails and reports
        /// "R failed".
        /// </summary>
        private REngine _engine = null;

        /// <summary>
        /// Static, so every instance takes the same lock before touching R.
        /// </summary>
        private static Mutex _m = new Mutex();
        private const string Separator = "\t";
        /// <summary>
        /// The folder actually used, set by CreateFiles; it may carry a two-digit suffix such as
        /// "-01".
        /// </summary>
        public string Tempoutpath;
        public string Subpath = "debug";

        public string WorkflowName { get; set; }
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Recomputed on each access; Path.Combine throws if either property is null.
        /// </summary>
        private string Outpath => Path.Combine(WorkingDirectory, WorkflowName);

        private Mutex _identMutex = new Mutex();

        public StatisticOutputWriter(bool createMatchedFiles , string workingDirectory, string workflowName) {
            WorkflowName = workflowName;
            WorkingDirectory = workingDirectory;
            CreateFiles(createMatchedFiles);
            try {
                REngine.SetEnvironmentVariables(); // <-- necessary step - sets up R DLL locations etc
                _engine = REngine.GetInstance();  // <-- starts R if it's not already running.
                _engine.Initialize();
                _engine.Evaluate("library(\"ggplot2\")");
            } catch (ParseException) {
                _engine.Evaluate("install.packages(\"ggplot2\")");
                _engine.Evaluate("library(\"ggplot2\")");
            } catch (ApplicationException e) {
                Console.WriteLine("R is not installed");
                WriteException(e);
            } catch (Exception e) {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Chooses the first free folder name. If "dir/wf" and "dir/wf-01" exist, the loop stops at
        /// counter 2 and uses "dir/wf-02". The {0:00} format pads to two digits, and 100 prints as
        /// "100".
        /// </summary>
        public void CreateFiles(bool createMatchedFile = false) {
            Tempoutpath = Outpath;

            if (!Directory.Exists(Tempoutpath))
                Directory.CreateDirectory(Tempoutpath);
            else {
                var counter = 1;
                while (Directory.Exists(Tempoutpath + "-" + string.Format("{0:00}", counter))) {
                    counter++;
                }

                Tempoutpath = Tempoutpath + "-" + string.Format("{0:00}", counter);
                Directory.CreateDirectory(Tempoutpath);
            }
            // Each output file uses the same free-name search, with the suffix placed before
            // ".csv".
            var path1 = Path.Combine(Tempoutpath, "identified_peps");
            if (File.Exists(path1 + ".csv")) {
                int counter = 1;
                while (File.Exists(path1 + "-" + string.Format("{0:00}", counter) +
                                   ".csv")) {
                    counter = counter + 1;
                }
                path1 = path1 + "-" + string.Format("{0:00}", counter);
            }
            path1 = path1 + ".csv";
            _sw1 = new StreamWriter(path1);

            var path2 = Path.Combine(Tempoutpath, "table");
            if (File.Exists(path2 + ".csv")) {
                int counter = 1;
                while (File.Exists(path2 + "-" + string.Format("{0:00}", counter) +
                                   ".csv")) {
                    counter = counter + 1;
                }
                path2 = path2 + "-" + string.Format("{0:00}", counter);
            }
            path2 = path2 + ".csv";
            _sw2 = new StreamWriter(path2);

            var path3 = Path.Combine(Tempoutpath, "non_indentified_peps");
            if (File.Exists(path3 + ".csv")) {
                int counter = 1;
                while (File.Exists(path3 + "-" + string.Format("{0:00}", counter) +
                                   ".csv")) {
                    counter = counter + 1;
                }
                path3 = path3 + "-" + string.Format("{0:00}", counter);
            }
            path3 = path3 + ".csv";
            _sw3 = new StreamWriter(path3);
        }

        /// <summary>
        /// The header and every row are built with the same optional columns in the same order.
        /// After them come one column per entry of files, so each row lines up with the header.
        /// </summary>
        public void PrintTable(List<string> files, IEnumerable<Peak> peaks, bool printMods = false,
            bool printCharge = false, bool printAccession = false, bool printSearchName = true, bool printMOverZ = false) {
            var newPeaks = PeakGrouping.Grouping.GroupPeaksBySearchName(peaks.ToList());
            var header = "Sequence\t";
            if (printSearchName)
                header += "SearchName\t";
            if (printCharge)
                header += "Charge\t";
            if (printMOverZ)
                header += "M/Z\t";

            if (printAccession)
                header += "Accession\t";

            if (printMods)
                header += "Modifications\t";


            _sw2.WriteLine(header + string.Join(Separator, files.ToArray()));

            foreach (var p in newPeaks) {
                var text = p.Sequence;
                if (printSearchName)
                    text += "\t" + p.SearchName;

                if (printCharge)
                    text += "\t" + p.Charge;

                // The M/Z column always holds 0.
                if (printMOverZ)
                    text += "\t" + 0;

                if (printAccession)
                    text += "\t" + p.Accession;

                // Each modification is followed by ";". For example, mods A and B give "\tA;B;".
                // An empty list still adds a tab so the columns stay aligned.
                if (printMods && p.Modifications.Count > 0) {
                    text += "\t";
                    text = p.Modifications.Aggregate(text,
                        (current, mod) => current + (mod.ToString() + ";"));
                } else if (printMods)
                    text += "\t";

                var areaDict = p.GetAreas();
                foreach (var file in files) {
                    // Areas are keyed by bare file name, so a full path in files is reduced before
                    // lookup. A file with no area gets 0.
                    var f = Path.GetFileName(file);
                    if (f != null && areaDict.ContainsKey(f)) {
                        text += "\t" + areaDict[f];
                    } else {
                        text += "\t" + 0;
                    }
                }

                _sw2.WriteLine(text);
            }

            // Closing and nulling the writer means a second call throws a NullReferenceException,
            // while Cleanup leaves it alone.
            _sw2.Flush();
            _sw2.Close();
            _sw2 = null;
        }

        /// <summary>
        /// The mutex keeps lines from concurrent callers from interleaving.
        /// </summary>
        public void writeToList(string text) {
            _identMutex.WaitOne();
            _sw1.WriteLine(text);
            _identMutex.ReleaseMutex();
        }

        public void writeToList(List<string> values) {
            _identMutex.WaitOne();
            _sw1.WriteLine(string.Join(Separator, values));
            _identMutex.ReleaseMutex();
        }

        /// <summary>
        /// Does nothing once _sw3 is null; no lock is taken here.
        /// </summary>
        public void writeToDropped(string text) {
            _sw3?.WriteLine(text);
        }

        /// <summary>
        /// Any write failure is swallowed after printing a console message.
        /// </summary>
        public void writeToDropped(List<string> text) {
            try {
                _sw3.WriteLine(string.Join(Separator, text));
            } catch (Exception) {
                Console.WriteLine(@"Unable to write do dropped file");
            }
        }
        
        /// <summary>
        /// Each flush failure is ignored, and Close still runs in finally. The fields are not
        /// reset, so later writes go to closed writers.
        /// </summary>
        public void Cleanup() {
            if (_sw1 != null) {
                try {
                    _sw1.Flush();
                } catch (Exception) {
                    // ignored
                } finally {
                    _sw1.Close();
                }
            }

            if (_sw2 != null) {
                try {
                    _sw2.Flush();
                } catch (Exception) {
                   //ignore
                } finally {
                    _sw2.Close();
                }
            }
            if (_sw3 != null) {
                try {
                    _sw3.Flush();
                } catch (Exception) {
                    //ignore
                } finally {
                    _sw3.Close();
                }
            }
        }

        /// <summary>
        /// Writes one numbered file per pair, starting at alignmentpoints1.csv. Each file gets a
        /// header of the pair's two names and "Peptide".
        /// </summary>
        public void WriteAlignmentPoints(Dictionary<Tuple<string, string>, List<SearchItem>> allPoints) {
            var counter = 1;
            foreach (var pair in allPoints) {
                var name1 = pair.Key.Item1;
                var name2 = pair.Key.Item2;

                var value = pair.Value;
                var sw = new StreamWriter(Path.Combine(Tempoutpath, "alignmentpoints" + counter + ".csv"));

                sw.WriteLine(name1 + "\t" + name2 + "\tPeptide");

                counter++;
                sw.Close();
            }
        }

        /// <summary>
        /// Appends to Error.txt, so repeated errors accumulate. It writes the outer exception, the
        /// base exception and any inner exceptions of both.
        /// </summary>
        public void WriteException(Exception ex) {
            var sw = new StreamWriter(Path.Combine(Tempoutpath, "Error.txt"),true);
            sw.WriteLine(DateTime.Now.ToString("dd.MM.yyyy-hh:mm:ss"));
                
            sw.WriteLine(ex.Message);
            sw.WriteLine("\n");
            sw.WriteLine(ex.StackTrace);

            var exBase = ex.GetBaseException();
            sw.WriteLine(exBase.Message);
            sw.WriteLine("\n");
            sw.WriteLine(exBase.StackTrace);

       
            if (ex.InnerException != null) {
                sw.WriteLine(ex.InnerException.Message);
                sw.WriteLine("\n");
                sw.WriteLine(ex.InnerException.StackTrace);
            }

            if (exBase.InnerException != null) {
                sw.WriteLine(exBase.InnerException.Message);
                sw.WriteLine("\n");
                sw.WriteLine(exBase.InnerException.StackTrace);
            }
       
            sw.Close();
        }

       
        /// <summary>
        /// Plots are stored under peaks/&lt;filename&gt;/&lt;name&gt;.png, with ";" and ":"
        /// replaced by "_". For example, "a;b:c" becomes "a_b_c". The folders are created on first
        /// use.
        /// </summary>
        public void PlotPeak(string name, string filename, List<double> times, List<double> intensities, Tuple<int, int> startAndEnd = null) {
            if (!Directory.Exists(Path.Combine(Tempoutpath,"peaks",Regex.Replace(filename, ";|:", "_")))) {
                if (!Directory.Exists(Path.Combine(Tempoutpath,"peaks"))) {
                    Directory.CreateDirectory(Path.Combine(Tempoutpath, "peaks"));
                }
                Directory.CreateDirectory(Path.Combine(Tempoutpath, "peaks", Regex.Replace(filename, ";|:", "_")));
            }

            // The mutex is released even if R throws, so later plots from other threads do not
            // block.
            _m.WaitOne();
            try {
                // These symbols live in R's global environment, so without the lock concurrent
                // plots would overwrite each other's data.
                _engine.SetSymbol("times", _engine.CreateNumericVector(times)); // Set the value of a symbol.
                _engine.SetSymbol("intensities", _engine.CreateNumericVector(intensities));
                
                _engine.SetSymbol("filename",
                    _engine.CreateCharacterVector(new[] {
                        Path.Combine(Tempoutpath, "peaks", Regex.Replace(filename, ";|:", "_"),
                            Regex.Replace(name, ";|:", "_")) + ".png"
                    }));
                

                // png opens a file device that dev.off closes and writes; the two calls must stay
                // paired.
                _engine.Evaluate("png(filename)");
                _engine.Evaluate("q=qplot(times,intensities,geom=\"point\") + geom_line()");
                if (startAndEnd != null) {
                    // startAndEnd holds indices into times, and an index out of range ends up as
                    // "R failed". Invariant culture keeps a dot as the decimal separator in the R
                    // code whatever the locale.
                    _engine.Evaluate("print(q + geom_vline(xintercept=c(" + times[startAndEnd.Item1].ToString(CultureInfo.InvariantCulture) + ", " + times[startAndEnd.Item2].ToString(CultureInfo.InvariantCulture) + "), linetype=\"dotted\"))");
                } else {
                    _engine.Evaluate("print(q)");
                }
                _engine.Evaluate("dev.off()");
            } catch (Exception e) {
                // Any R or indexing failure is rethrown with the cause kept as the inner
                // exception.
                throw new Exception("R failed",e);
            } finally {
                _m.ReleaseMutex();
            }
            
            
            
        }
        
    }
}
