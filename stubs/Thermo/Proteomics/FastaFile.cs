// Stand-in of the host SDK (not the host's code): FASTA files: reading entries and writing the reversed (decoy) database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Thermo.Magellan.Proteomics.FastaFileHandling
{
    /// <summary>A FASTA file registered with the host.</summary>
    public partial class FastaFile
    {
        public FastaFile(string path)
        {
            FullPhysicalFileName = Path.GetFullPath(path);
            VirtualFileName = Path.GetFileName(path);
        }
        public string FullPhysicalFileName { get; }
        public string VirtualFileName { get; set; }
        public override string ToString() => VirtualFileName;
    }

    /// <summary>One protein entry: the header's first word (Accession), the rest (Description), the sequence.</summary>
    public partial class FastaEntry
    {
        public string Accession { get; set; }
        public string Description { get; set; }
        public string Sequence { get; set; }
        /// <summary>The accession as a number (the search reports proteins by it), or null.</summary>
        public int? NumericID { get { int id; return int.TryParse(Accession, out id) ? id : (int?)null; } }
    }

    public static partial class FastaReader
    {
        public static List<FastaEntry> Read(string path)
        {
            var entries = new List<FastaEntry>();
            FastaEntry current = null;
            var seq = new StringBuilder();
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.TrimEnd();
                if (line.StartsWith(">"))
                {
                    if (current != null) { current.Sequence = seq.ToString(); entries.Add(current); }
                    var header = line.Substring(1).Trim();
                    int sp = header.IndexOf(' ');
                    current = new FastaEntry { Accession = sp < 0 ? header : header.Substring(0, sp), Description = sp < 0 ? "" : header.Substring(sp + 1).Trim() };
                    seq.Clear();
                }
                else if (current != null)
                    seq.Append(line.Trim());
            }
            if (current != null) { current.Sequence = seq.ToString(); entries.Add(current); }
            return entries;
        }
    }

    public static partial class FastaFileReverser
    {
        /// <summary>Writes "&lt;name&gt;_reversed.fasta" beside the file: every entry with the same header and the reversed
        /// sequence. An existing file is kept unless overwrite. Returns its path.</summary>
        public static string CreateReverseDatabase(string fastaPath, bool overwrite)
        {
            var target = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fastaPath)), Path.GetFileNameWithoutExtension(fastaPath) + "_reversed.fasta");
            if (File.Exists(target) && !overwrite && File.GetLastWriteTimeUtc(target) >= File.GetLastWriteTimeUtc(fastaPath))
                return target;
            var sb = new StringBuilder();
            foreach (var e in FastaReader.Read(fastaPath))
            {
                sb.Append('>').Append(e.Accession);
                if (e.Description.Length > 0) sb.Append(' ').Append(e.Description);
                sb.Append('\n').Append(new string(e.Sequence.Reverse().ToArray())).Append('\n');
            }
            File.WriteAllText(target, sb.ToString());
            return target;
        }
    }
}
