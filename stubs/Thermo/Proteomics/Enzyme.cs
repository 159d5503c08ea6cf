// Stand-in of the host SDK (not the host's code): the host's list of cleavage reagents and their specificity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Thermo.Magellan.Proteomics
{
    /// <summary>How specifically peptide ends must follow the cleavage rule (host terms).</summary>
    public enum CleavageSpecificity { BothEnds, NTerminus, CTerminus, FullySpecific, None, Wildcard }

    public partial class Enzyme
    {
        public string Name { get; set; }
        /// <summary>Residues after which (Offset 1) or before which (Offset 0) the enzyme cleaves.</summary>
        public string CleavageSites { get; set; }
        /// <summary>Residues that block cleavage when they follow the site.</summary>
        public string CleavageInhibitors { get; set; }
        public int Offset { get; set; }

        /// <summary>The host's enzyme list.</summary>
        public static readonly List<Enzyme> All = new List<Enzyme>
        {
            new Enzyme { Name = "Trypsin", CleavageSites = "KR", CleavageInhibitors = "P", Offset = 1 },
            new Enzyme { Name = "Trypsin/P", CleavageSites = "KR", CleavageInhibitors = "", Offset = 1 },
            new Enzyme { Name = "Lys-C", CleavageSites = "K", CleavageInhibitors = "P", Offset = 1 },
            new Enzyme { Name = "Arg-C", CleavageSites = "R", CleavageInhibitors = "P", Offset = 1 },
            new Enzyme { Name = "Chymotrypsin", CleavageSites = "FLWY", CleavageInhibitors = "P", Offset = 1 },
            new Enzyme { Name = "Asp-N", CleavageSites = "D", CleavageInhibitors = "", Offset = 0 },
            new Enzyme { Name = "Glu-C", CleavageSites = "DE", CleavageInhibitors = "P", Offset = 1 },
        };

        public static Enzyme Find(string name)
        {
            var e = All.FirstOrDefault(x => string.Equals(x.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (e == null)
                throw new ArgumentException("Unknown enzyme '" + name + "'; known: " + string.Join(", ", All.Select(x => x.Name)));
            return e;
        }

        /// <summary>"Full" = both ends at cleavage sites, "Semi" = at least the N-terminal one, "None"/"Unspecific",
        /// "Wildcard"; an enum member name is also accepted.</summary>
        public static CleavageSpecificity ParseSpecificity(string text)
        {
            switch (text.Trim().ToLowerInvariant())
            {
                case "full": return CleavageSpecificity.BothEnds;
                case "semi": return CleavageSpecificity.NTerminus;
                case "unspecific": return CleavageSpecificity.None;
                default: return (CleavageSpecificity)Enum.Parse(typeof(CleavageSpecificity), text, true);
            }
        }

        public static string SpecificityName(CleavageSpecificity s) =>
            s == CleavageSpecificity.BothEnds ? "Full" : s == CleavageSpecificity.NTerminus ? "Semi" : s.ToString();
    }
}
