using System;
using System.Collections.Generic;
using System.Linq;

namespace MSAmanda.Utils
{
    #region Peptide



    /// <summary>
    /// 
    /// A peptide class that stores its mass, sequence, modifications, occurrence
    /// The occurrence array contains the number of occurrences of a certain modification
    /// So the index into the array of modifications at the different position
    /// </summary>
    public class Peptide
    {
       

        /// <summary>
        /// The peptide mass, always monoisotopic
        /// </summary>
        public readonly double Mass;

        /// <summary>
        /// The sequence of the peptide according to the one-letter-code
        /// </summary>
        public readonly string Sequence;

        /// <summary>
        /// The number of missed cleavfage sites in this peptide
        /// </summary>
        public readonly int MissedCleavages;

        /// <summary>
        /// An array of modification, this array has always length peptide length + 2
        /// At the first position there is either N-Terminal modification or null
        /// At the last position there is either C-Terminal modification or null
        /// Between are the amino acids and null values for possible amino acid modifications
        /// </summary>
        public readonly Modification[] Modifications;

        /// <summary>
        /// A string describing the modifications in an index fashion separated with commata
        /// </summary>
        public readonly string OccurrenceString;

        #region Ions

        /// <summary>
        /// A list of ions, calculated during database search iteration; might be ion table filtered
        /// </summary>
        public List<double> Ions { get; set; }

        /// <summary>
        /// All ions
        /// </summary>
        public List<double> AllIons { get; set; }

        /// <summary>
        /// Neutral loss ions only
        /// </summary>
        public Dictionary<int, List<double>> NeutralLossIons { get; set; }

        /// <summary>
        /// Ions that remain after all ions in the cyclic search window have been removed
        /// </summary>
        public List<double> RemainingIons { get; private set; }

        #endregion

        #region Scoring

        /// <summary>
        /// The number of ions, calculated during database peptide generation or during iteration
        /// </summary>
        public int NrIons { get; set; }

        /// <summary>
        /// The first ion included in the mass area calculation
        /// </summary>
        public double FirstIonIncludedInMassAreaCalculation { get; set; }

        /// <summary>
        /// The last ion included in the mass area calculation
        /// </summary>
        public double LastIonIncludedInMassAreaCalculation { get; set; }
        #endregion

        #region ProteinIndices
        /// <summary>
        /// All indices to proteins this peptide appears in with the same modification state
        /// Only used for database generation purpose
        /// </summary>
        public HashSet<int> ProteinIndices { get; set; }

        /// <summary>
        /// All ids to proteins this peptide appears in with the same modifications use in protein file
        /// </summary>
        public HashSet<string> ProteinDBIndices { get; set; }

        /// <summary>
        /// All modification combinations, an array of this length is stored at every
        /// occurrence of a ProteinDBIndex
        /// </summary>
        public int[] Occurrences { get; set; }
        #endregion
        #region Storage

        /// <summary>
        /// The amount of matched ions the peptide was created with form iteration
        /// </summary>
        public short MatchedIons { get; set; }

        /// <summary>
        /// The covered mass area
        /// </summary>
        public double FixedCoveredMassArea { get; set; }

        /// <summary>
        /// The maximum number of water losses occuring in this peptide
        /// </summary>
        public int MaxNrWaterLosses { get; set; }

        /// <summary>
        /// The maximum number of ammonia losses occuring in this peptide
        /// </summary>
        public int MaxNrAmmoniaLosses { get; set; }

        /// <summary>
        /// The precursor charge this peptide was matched with; never set by the constructors shown
        /// here.
        /// </summary>
        public int SpectrumCharge { get; set; }
        #endregion

        #region Substitution
        
        /// <summary>
        /// Stores the position of amino acid substitutions per protein accession
        /// </summary>
        public Dictionary<string, Dictionary<int, char>> Substitutions { get; set; }
        #endregion
        
        /// <summary>
        /// Starts at zero in the main constructor and is carried over unchanged by the copy
        /// constructor.
        /// </summary>
        public double AvgMassDiffPPM { get; set; }

        /// <summary>
        /// A peptide constructor
        /// </summary>
        /// <param name="m">The peptide mass, has to be the monoisotopic mass</param>
        /// <param name="s">The sequence in one letter code</param>
        /// <param name="mods">An array with modifications</param>
        /// <param name="protein">The id of the protein the peptide is digested from</param>
        /// <param name="occ">An integer array, storing the number of occurrence of modifications, each index corresponds to the ammino acid index</param>        
        public Peptide(double m, string s, int charge, Modification[] mods, int protein, string proteinIdentifier, int[] occ, int missedCl, int maxNumberNeutralLoss, int maxNumberNeutralLossModifications, double lowerBound, double upperBound, double epsilon, double window, InstrumentSetting setting, Dictionary<char, AminoAcid> aminoAcids, bool mono, Dictionary<int, char> substitutions, bool calculateIons = true)
        {
            // Mass is stored as given and later used as the full peptide mass when the first
            // internal fragment is derived, so it has to include every modification mass.
            Mass = m;
            Sequence = s;            
            // The array is stored by reference, so later changes to the caller's array show up
            // here. Indexing elsewhere assumes length Sequence.Length + 2, with slot 0 for the
            // N-terminus and the last slot for the C-terminus.
            Modifications = mods;            

            ProteinIndices = new HashSet<int>();
            ProteinIndices.Add(protein);
            ProteinDBIndices = new HashSet<string>();
            ProteinDBIndices.Add(proteinIdentifier);
            
            // Occurrences gets its own copy, so changes to the caller's array don't reach it; the
            // occurrence string is built from the same values.
            Occurrences = new int[occ.Length];
            occ.CopyTo(Occurrences, 0);            
            OccurrenceString = CreateOccurrenceString(occ);
            //Not calculating ions during db peptide generation, calculated during search or first peptide iteration
            //Assumes that during database peptide generation no ambiguous sequences exist - amb string would be too long then
            MissedCleavages = missedCl;
            NeutralLossIons = new Dictionary<int, List<double>>();
            AvgMassDiffPPM = 0.0;
            AllIons = new List<double>();
            // This set removes duplicate masses from AllIons; CalculateIons keeps a separate set
            // for the returned Ions list, so the two lists are deduplicated independently.
            HashSet<double> ionHash = new HashSet<double>();

            if (calculateIons)
            {
                this.Ions = CalculateIons(this.Sequence, charge, mods, maxNumberNeutralLoss,
                    maxNumberNeutralLossModifications, AllIons,
                    ionHash, setting, aminoAcids, lowerBound, upperBound, mono);
            }

            // CalculateIons returns null for a sequence with an unknown residue letter, and it is
            // skipped when calculateIons is false. Ions must not be null because it is sorted
            // next.
            if (this.Ions == null)
            {
                this.Ions = new List<double>();
            }
            // Both lists must be sorted ascending, because CalculateCoveredMassArea merges
            // overlapping tolerance windows in order and stops at the first ion above the range.
            this.Ions.Sort();
            AllIons.Sort();
            // NrIons counts every ion including neutral-loss ions, not just the possibly filtered
            // Ions list.
            NrIons = AllIons.Count;
            if (calculateIons)
            {
                // This also sets RemainingIons and the first and last covered ion; when ions are
                // not calculated, these keep their defaults (RemainingIons stays null).
                CalculateCoveredMassArea(lowerBound, upperBound, epsilon, AllIons, window);
            }

            Substitutions = new Dictionary<string, Dictionary<int, char>>();
            // Dictionary.Add would throw on a duplicate key, but the dictionary is new here so the
            // first accession is always accepted. Further accessions must be added by the caller.
            Substitutions.Add(proteinIdentifier, substitutions);
        }

        /// <summary>
        /// Creates a string describing the occurrence
        /// Occurrence string is used to change amino acid modifications after the potential mass has been reached
        /// We know there is, for example, oxidation on M, we just use the first one we could locate in the sequence and then check the following
        /// If the occurrence string is already stored (equal) at a certain protein, we do not store it seperately
        /// </summary>
        /// <param name="occ"></param>
        /// <returns></returns>
        private string CreateOccurrenceString(int[] occ)
        {
            // Digits are joined without separators, so multi-digit counts are ambiguous. For
            // example, {1, 12} and {11, 2} both give "112".
            string ret = "";
            for (int i = 0; i < occ.Length; i++)
            {
                ret += occ[i];
            }
            return ret;
        }

        /// <summary>
        /// A peptide copy constructor
        /// </summary>
        /// <param name="p">The peptide that has to be copied completely</param>        
        public Peptide(Peptide p)
        {
            this.Mass = p.Mass;
            this.Sequence = p.Sequence;
            this.MissedCleavages = p.MissedCleavages;

            // The array is sized from Sequence, not from the source array; a longer source array
            // would make CopyTo throw.
            this.Modifications = new Modification[Sequence.Length + 2];
            if (p.Modifications != null)
            {
                p.Modifications.CopyTo(this.Modifications, 0);
            }
            this.OccurrenceString = p.OccurrenceString;
            if (p.Occurrences != null)
            {
                this.Occurrences = new int[p.Occurrences.Length];
                p.Occurrences.CopyTo(this.Occurrences, 0);
            }

            // Protein index sets are copied so that adding a protein to the copy leaves the
            // original untouched.
            this.ProteinIndices = new HashSet<int>(p.ProteinIndices);
            this.ProteinDBIndices = new HashSet<string>(p.ProteinDBIndices);
            if (p.Ions != null)
            {
                // The ion lists, the neutral-loss map and the substitutions below are shared by
                // reference, not copied, so changing them through either peptide affects both.
                this.Ions = p.Ions;
            }

            this.AllIons = p.AllIons;
            this.NeutralLossIons = p.NeutralLossIons;
            this.RemainingIons = p.RemainingIons;
            this.NrIons = p.NrIons;
            this.MatchedIons = p.MatchedIons;
            this.FixedCoveredMassArea = p.FixedCoveredMassArea;

            this.FirstIonIncludedInMassAreaCalculation = p.FirstIonIncludedInMassAreaCalculation;
            this.LastIonIncludedInMassAreaCalculation = p.LastIonIncludedInMassAreaCalculation;
            
            this.AvgMassDiffPPM = p.AvgMassDiffPPM;

            this.Substitutions = p.Substitutions;

        }

        /// <summary>
        /// calculates all ions from a sequence and an array of modifications
        /// The final goal is to mimic the f-ion table calculated by the binary ion array technique
        /// Only ions in the observable mass area are calculated
        /// </summary>
        /// <param name="Sequence">The sequence</param>
        /// <param name="charge">The precursor charge</param>
        /// <param name="mods">An array of modifications</param>
        /// <param name="maxNumberNeutralLoss">The maximum number of neutral losses to use per in silico ion</param>
        /// <param name="maxNumberNeutralLossModifications">The maximum number of times per modification to apply a neutral loss</param>
        /// <param name="allIons">A list with all in silico </param>
        /// <param name="allHash"></param>
        /// <param name="setting"></param>
        /// <param name="AminoAcids"></param>
        /// <param name="firstPeak"></param>
        /// <param name="lastPeak"></param>
        /// <param name="mono"></param>
        /// <returns></returns>
        public List<double> CalculateIons(string Sequence, int charge, Modification[] mods, int maxNumberNeutralLoss, int maxNumberNeutralLossModifications, List<double> allIons, HashSet<double> allHash, InstrumentSetting setting, Dictionary<char, AminoAcid> AminoAcids, double firstPeak, double lastPeak, bool mono)
        {
            // The loss maxima are reset here because they are properties filled cumulatively
            // during the loop below.
            this.MaxNrWaterLosses = 0;
            this.MaxNrAmmoniaLosses = 0;
            HashSet<double> ionHash = new HashSet<double>();
            List<double> ions = new List<double>();
            Dictionary<int, List<double>> neutralLossIons = new Dictionary<int, List<double>>();

            //Mass Constituents
            double massH = ChemicalUtils.Chemicals["H"].MonoMass;
            // "p" is used as the proton mass and is passed on below as massProton.
            double massx = ChemicalUtils.Chemicals["p"].MonoMass;
            double massO = ChemicalUtils.Chemicals["O"].MonoMass;
            double massC = ChemicalUtils.Chemicals["C"].MonoMass;
            double massN = ChemicalUtils.Chemicals["N"].MonoMass;
            if (!mono)
            {
                massH = ChemicalUtils.Chemicals["H"].AvgMass;
                massx = ChemicalUtils.Chemicals["p"].AvgMass;
                massO = ChemicalUtils.Chemicals["O"].AvgMass;
                massC = ChemicalUtils.Chemicals["C"].AvgMass;
                massN = ChemicalUtils.Chemicals["N"].AvgMass;
            }

            try
            {
                //Counter for neutral losses at N- and C-terminal ions
                int ncounter = 0;
                int mcounter = 0;
                int counter = 0;
                int counterc = 0;

                // N-terminal running sum: H plus proton, to which each residue mass is added. The
                // b ion later subtracts H again.
                double m = massH + massx;
                // Starting value for internal fragments: peptide mass minus water plus a proton.
                // At i == 0 it is reduced by the first b-type and y-type sums.
                double cMasses = this.Mass - massH - massO - massH + massx;

                //Add N-terminal modification mass if existing
                if (mods[0] != null)
                {
                    if (mono)
                    {
                        m += mods[0].MonoMass;
                    }
                    else
                    {
                        m += mods[0].AvgMass;
                    }
                }

                //Plus water mass
                double cMass = massH + massO + massx;
                //If C-terminal modification exists then add the mass
                if (mods[mods.Length - 1] != null)
                {
                    if (mono)
                    {
                        cMass += mods[mods.Length - 1].MonoMass;

                    }
                    else
                    {
                        cMass += mods[mods.Length - 1].AvgMass;
                    }
                }

                List<double> ntermLosses = new List<double>();
                List<double> ctermLosses = new List<double>();

                //Calculate n-terminal sequence and annotate ions
                int j = Sequence.Length - 1;
                for (int i = 0; i < Sequence.Length - 1; i++)
                {
                    //Beginning from the left to right
                    char c = Sequence[i];
                    //No valid AA - mod placeholders, etc. not implemented
                    if (!AminoAcids.ContainsKey(c))
                    {
                        // An unknown residue aborts the whole calculation. The caller turns the
                        // null into an empty ion list.
                        return null;
                    }

                    //Beginning from the right to left
                    char cRight = Sequence[j];
                    //No valid AA - mod placeholders, etc. not implemented
                    if (!AminoAcids.ContainsKey(cRight))
                    {
                        return null;
                    }

                    //Get AAs
                    AminoAcid aa = AminoAcids[c];
                    if (mono)
                    {
                        m += aa.MonoisotopicMass;
                    }
                    else
                    {
                        m += aa.AverageMass;
                    }

                    //AA modification
                    if (mods[i + 1] != null)
                    {
                        if (mono)
                        {
                            m += mods[i + 1].MonoMass;
                        }
                        else
                        {
                            m += mods[i + 1].AvgMass;
                        }

                    }

                    //Neutral losses on AA modification
                    if (mods[i + 1] != null)
                    {
                        if (mods[i + 1].NeutralLosses.Length > 0)
                        {
                            for (int k = 0; k < mods[i + 1].NeutralLosses.Length; k++)
                            {
                                double nLoss = mods[i + 1].NeutralLosses[k];
                                int count = 0;
                                // A loss already in the list is doubled, up to
                                // maxNumberNeutralLossModifications times, to stand for repeated
                                // losses. For example, with a loss of 98 and a limit of 3: 98 is
                                // added first, a second 98 becomes 196, and a third becomes 392. A
                                // fourth that would reach the limit is dropped.
                                while (nLoss > 0.0 && ntermLosses.Contains(nLoss) && count < maxNumberNeutralLossModifications)
                                {
                                    nLoss += nLoss;
                                    count++;
                                }
                                if (count < maxNumberNeutralLossModifications && !ntermLosses.Contains(nLoss))
                                {
                                    ntermLosses.Add(nLoss);
                                }
                            }
                            // The loss list grows over the positions, so every later N-terminal
                            // ion also carries the losses of all modifications to its left.
                            ntermLosses.Sort();
                        }
                    }

                    //C-term sequence (read from right to left)
                    AminoAcid aa2 = AminoAcids[cRight];
                    if (mono)
                    {
                        cMass += aa2.MonoisotopicMass;
                    }
                    else
                    {
                        cMass += aa2.AverageMass;
                    }

                    if (mods[j + 1] != null)
                    {                        
                        if (mono)
                        {
                            cMass += mods[j + 1].MonoMass;
                        }
                        else
                        {
                            cMass += mods[j + 1].AvgMass;
                        }
                    }

                    //Neutral losses on AA modification
                    if (mods[j + 1] != null)
                    {
                        if (mods[j + 1].NeutralLosses.Length > 0)
                        {
                            for (int k = 0; k < mods[j + 1].NeutralLosses.Length; k++)
                            {
                                double nLoss = mods[j + 1].NeutralLosses[k];
                                int count = 0;
                                while (nLoss > 0.0 && ctermLosses.Contains(nLoss) && count < maxNumberNeutralLossModifications)
                                {
                                    nLoss += nLoss;
                                    count++;
                                }
                                if (count < maxNumberNeutralLossModifications && !ctermLosses.Contains(nLoss))
                                {
                                    ctermLosses.Add(nLoss);
                                }
                            }
                            ctermLosses.Sort();
                        }
                    }

                    //Increase number of water losses
                    if (c == 'S' || c == 'T' || c == 'E' || c == 'D')
                    {
                        
                        // mcounter and ncounter are capped per ion at maxNumberNeutralLoss, but
                        // MaxNrWaterLosses and MaxNrAmmoniaLosses count every S/T/E/D or N/Q/R/K
                        // residue without a cap.
                        if (mcounter < maxNumberNeutralLoss)
                        {
                            mcounter++;                            
                        }
                        MaxNrWaterLosses += 1;
                    }

                    if (c == 'N' || c == 'Q' || c == 'R' || c == 'K')
                    {
                        if (ncounter < maxNumberNeutralLoss)
                        {
                            ncounter++;                            
                        }
                        MaxNrAmmoniaLosses += 1;
                    }

                    //Calculate immonium ions
                    if (setting.UseImmoniumIons)
                    {
                        //N-terminal immonium ion
                        double ionMass = aa.ImmoniumMass;
                        if (mods[i + 1] != null)
                        {
                            if (mono)
                            {
                                ionMass += mods[i + 1].MonoMass;
                            }
                            else
                            {
                                ionMass += mods[i + 1].AvgMass;
                            }
                        }
                        // Every range check allows 1.5 beyond the observed first and last peak.
                        if (ionMass >= (firstPeak - 1.5) && ionMass <= (lastPeak + 1.5))
                        {
                            if (allHash.Add(ionMass))
                            {
                                allIons.Add(ionMass);
                            }
                            if (ionHash.Add(ionMass))
                            {
                                ions.Add(ionMass);
                            }
                        }


                        //C-terminal immonium ion, only for the last amino acid
                        if (j == Sequence.Length - 1)
                        {
                            double ionMass2 = aa2.ImmoniumMass;
                            if (mods[j + 1] != null)
                            {
                                if (mono)
                                {
                                    ionMass2 += mods[j + 1].MonoMass;
                                }
                                else
                                {
                                    ionMass2 += mods[j + 1].AvgMass;
                                }
                            }
                            if (ionMass2 >= (firstPeak - 1.5) && ionMass2 <= (lastPeak + 1.5))
                            {
                                if (allHash.Add(ionMass2))
                                {
                                    allIons.Add(ionMass2);
                                }
                                if (ionHash.Add(ionMass2))
                                {
                                    ions.Add(ionMass2);
                                }
                            }
                        }
                    }

                    //Increase number of water losses
                    if (cRight == 'S' || cRight == 'T' || cRight == 'E' || cRight == 'D')
                    {
                        // The right-side counters are updated after the C-terminal sum, so each
                        // ion's loss count includes the residue just added.
                        if (counterc < maxNumberNeutralLoss)
                        {
                            counterc++;
                        }
                    }

                    if (cRight == 'N' || cRight == 'Q' || cRight == 'R' || cRight == 'K')
                    {
                        if (counter < maxNumberNeutralLoss)
                        {
                            counter++;
                        }
                    }



                    //Now calculate internal fragmentation sequences
                    if (setting.UseInternalFragments)
                    {
                        //first amino acid only calulate cMass left
                        if (i == 0)
                        {
                            // Internal fragment at i == 0: removing the first residue (m minus the
                            // N-terminal base) and the last residue (cMass minus the C-terminal
                            // base) from the precursor-derived total leaves the middle stretch.
                            cMasses = cMasses - (m - massH - massx) - (cMass - massH - massO - massx)
                                + (mods[i + 1] != null ? (mono ? mods[i + 1].MonoMass : mods[i + 1].AvgMass) : 0.0)
                                + (mods[j + 1] != null ? (mono ? mods[j + 1].MonoMass : mods[j + 1].AvgMass) : 0.0);

                            //Subtract modification masses
                            if (mods[i + 1] != null)
                            {
                                // The line above adds the residue modifications at both ends
                                // back, so they are subtracted explicitly here.
                                if (mono)
                                {
                                    cMasses -= mods[i+1].MonoMass;
                                }
                                else
                                {
                                    cMasses -= mods[i + 1].AvgMass;
                                }
                            }

                            if (mods[j + 1] != null)
                            {
                                if (mono)
                                {
                                    cMasses -= mods[j + 1].MonoMass;
                                }
                                else
                                {
                                    cMasses -= mods[j + 1].AvgMass;
                                }
                            }

                            //Add ion if within the observable mass range
                            if (cMasses >= (firstPeak - 1.5) && cMasses <= (lastPeak + 1.5))
                            {
                                if (allHash.Add(cMasses))
                                {
                                    allIons.Add(cMasses);
                                }
                                if (ionHash.Add(cMasses))
                                {
                                    ions.Add(cMasses);
                                }
                            }
                            // Each new N-terminal start position is paired with every shorter
                            // C-terminal end position through successive trimming.
                            this.CalculateAllInternalCombinations(cMasses, i, allHash, allIons, ionHash, ions, Sequence, AminoAcids, mods, firstPeak, lastPeak, mono);
                        }
                        else if (i > 0 && i < Sequence.Length - 1)
                        {
                            //Subtract current aa from (left, right) to create new internal ion (2...n, 1...n-1)
                            if (mono)
                            {
                                // Later positions trim one more residue from the left of the
                                // running internal mass, which is kept across iterations.
                                cMasses -= aa.MonoisotopicMass;
                            }
                            else
                            {
                                cMasses -= aa.AverageMass;
                            }

                            //Subtract modification masses
                            if (mods[i + 1] != null)
                            {
                                if (mono)
                                {
                                    cMasses -= mods[i + 1].MonoMass;
                                }
                                else
                                {
                                    cMasses -= mods[i + 1].AvgMass;
                                }
                            }
                            //Add ion if within the observable mass range
                            if (cMasses >= (firstPeak - 1.5) && cMasses <= (lastPeak + 1.5))
                            {
                                if (allHash.Add(cMasses))
                                {
                                    allIons.Add(cMasses);
                                }
                                if (ionHash.Add(cMasses))
                                {
                                    ions.Add(cMasses);
                                }
                            }

                            this.CalculateAllInternalCombinations(cMasses, i, allHash, allIons, ionHash, ions, Sequence, AminoAcids, mods, firstPeak, lastPeak, mono);
                        }
                    }


                    //Calculate A-Ion
                    if (setting.UseAIon)
                    {
                        // a = b - CO. m already holds H plus proton, so m - C - H - O is (m - H) -
                        // C - O.
                        double aMass = m - massC - massH - massO;
                        CalculateIon(charge, ionHash, ions, ncounter, mcounter,
                            massO, massH, massC, massN, massx, ntermLosses, setting, aMass, neutralLossIons,
                            allIons, allHash, firstPeak, lastPeak);
                    }

                    //Calculate B-Ion
                    if (setting.UseBIon && i > 0)
                    {
                        double bMass = m - massH;
                        CalculateIon(charge, ionHash, ions, ncounter, mcounter,
                            massO, massH, massC, massN, massx, ntermLosses, setting, bMass, neutralLossIons,
                            allIons, allHash, firstPeak, lastPeak);
                    }

                    ////Calculate C-Ion
                    if (setting.UseCIon)
                    {
                        double cIon = m + massN + 2 * massH;
                        CalculateIon(charge, ionHash, ions, ncounter, mcounter,
                            massO, massH, massC, massN, massx, ntermLosses, setting, cIon, neutralLossIons,
                            allIons, allHash, firstPeak, lastPeak);
                    }

                    ////Calculate X-Ion
                    if (setting.UseXIon)
                    {
                        double xMass = cMass + massC + massO - massH;
                        // The C-terminal series pass their counters swapped compared with the
                        // N-terminal series: the ammonia count goes first and the water count
                        // second.
                        CalculateIon(charge, ionHash, ions, counter, counterc,
                            massO, massH, massC, massN, massx, ctermLosses, setting, xMass, neutralLossIons,
                            allIons, allHash, firstPeak, lastPeak);
                    }


                    //Calculate Y-Ion
                    if (setting.UseYIon)
                    {
                        double yMass = cMass + massH;
                        CalculateIon(charge, ionHash, ions, counter, counterc,
                            massO, massH, massC, massN, massx, ctermLosses, setting, yMass, neutralLossIons,
                            allIons, allHash, firstPeak, lastPeak);
                    }

                    ////Calculate Z-Ion
                    if (setting.UseZIon)
                    {
                        // The z and z+H and z+2H ions differ from y by one hydrogen each, starting
                        // from cMass - N.
                        double zIon = cMass - massN - 2 * massH;

                        CalculateIon(charge, ionHash, ions, counter, counterc,
                            massO, massH, massC, massN, massx, ctermLosses, setting, zIon, neutralLossIons,
                            allIons, allHash, firstPeak, lastPeak);
                    }

                    ////Calculate Z-PlusH-Ion
                    if (setting.UseZPlusHIon)
                    {
                        double zPlusHIon = cMass - massN - massH;
                        CalculateIon(charge, ionHash, ions, counter, counterc,
                            massO, massH, massC, massN, massx, ctermLosses, setting, zPlusHIon, neutralLossIons,
                            allIons, allHash, firstPeak, lastPeak);
                    }

                    ////Calculate zPlus2H-Ion
                    if (setting.UseZPlusTwoHIon)
                    {
                        double zPlus2HIon = cMass - massN;

                        CalculateIon(charge, ionHash, ions, counter, counterc,
                            massO, massH, massC, massN, massx, ctermLosses, setting, zPlus2HIon, neutralLossIons,
                            allIons, allHash, firstPeak, lastPeak);
                    }

                    // j must be decremented last, after all C-terminal uses of position j in this
                    // iteration.
                    j--;
                }

                //Get last AA                
                char lastC = Sequence[Sequence.Length - 1];

                //Neutral loss
                if (lastC == 'S' || lastC == 'T' || lastC == 'E' || lastC == 'D')
                {
                    MaxNrWaterLosses += 1;
                }

                if (lastC == 'N' || lastC == 'Q' || lastC == 'R' || lastC == 'K')
                {
                    MaxNrAmmoniaLosses += 1;
                }

                
                // A safety check: more neutral-loss keys than distinct ions is treated as a
                // failure.
                if (neutralLossIons.Keys.Count > ions.Count)
                {
                    throw new Exception(Sequence + " too many neutral loss ions");
                }

            }
            catch (Exception)
            {
                // Every failure, including the check above and a missing dictionary key, is
                // rethrown with only the sequence in the message; the original exception is not
                // kept.
                throw new Exception("Error in calculating ions for peptide " + Sequence);
            }

            // Neutral-loss ions are only stored after a successful run; on an early null return,
            // the previous map stays in place.
            this.NeutralLossIons = neutralLossIons;

            return ions;


        }        

        /// <summary>
        /// Calculates internal fragments by successively removing amino acids from the C-terminal side
        /// </summary>
        /// <param name="lastMassInternal">The mass of the current internal fragment</param>
        /// <param name="i">The current N-terminal position</param>
        /// <param name="allHash"></param>
        /// <param name="allIons"></param>
        /// <param name="ionHash"></param>
        /// <param name="ions"></param>
        /// <param name="seq"></param>
        /// <param name="AminoAcids"></param>
        /// <param name="mods"></param>
        /// <param name="firstPeak"></param>
        /// <param name="lastPeak"></param>
        /// <param name="mono"></param>
        private void CalculateAllInternalCombinations(double lastMassInternal, int i, HashSet<double> allHash, List<double> allIons, HashSet<double> ionHash, List<double> ions, string seq, Dictionary<char, AminoAcid> AminoAcids, Modification[] mods, double firstPeak, double lastPeak, bool mono)
        {
            double internalMass = lastMassInternal;
            // k starts at the second-to-last residue and stops above i + 2, so each internal
            // fragment keeps at least three residues and never includes the last residue.
            for (int k = seq.Length - 2; k > i + 2; k--)
            {
                if (mono)
                {
                    // The residue lookup here has no ContainsKey check; callers rely on
                    // CalculateIons having already validated every letter.
                    internalMass -= AminoAcids[seq[k]].MonoisotopicMass;
                }
                else
                {
                    internalMass -= AminoAcids[seq[k]].AverageMass;
                }

                if (mods[k + 1] != null)
                {
                    if (mono)
                    {
                        internalMass -= mods[k + 1].MonoMass;
                    }
                    else
                    {
                        internalMass -= mods[k + 1].AvgMass;
                    }
                }

                if (internalMass >= (firstPeak - 1.5) && internalMass <= (lastPeak + 1.5))
                {
                    if (allHash.Add(internalMass))
                    {
                        allIons.Add(internalMass);
                    }
                    if (ionHash.Add(internalMass))
                    {
                        ions.Add(internalMass);
                    }
                }
            }
        }

        /// <summary>
        /// Calculates all possible ionmasses with regard to the theoretical number of water or ammonia losses
        /// </summary>
        /// <param name="charge"></param>
        /// <param name="ionHash"></param>
        /// <param name="allIons"></param>
        /// <param name="possibleAmoniaLosses"></param>
        /// <param name="possibleWaterLosses"></param>
        /// <param name="massO"></param>
        /// <param name="massH"></param>
        /// <param name="massC"></param>
        /// <param name="massN"></param>
        /// <param name="massProton"></param>
        /// <param name="losses"></param>
        /// <param name="setting"></param>
        /// <param name="ion"></param>
        /// <param name="neutralLossIons"></param>
        private void CalculateIon(int charge, HashSet<double> ionHash, List<double> ions, int possibleAmoniaLosses, int possibleWaterLosses,
             double massO, double massH, double massC, double massN, double massProton, List<double> losses, InstrumentSetting setting, double ion, Dictionary<int,
             List<double>> neutralLossIons, List<double> allIons, HashSet<double> allHash, double firstPeak, double lastPeak)
        {
            // Each loss gives a shifted ion. The unshifted ion is only added when the loss list is
            // empty, so a modification with losses removes the intact ion from later positions.
            foreach (double nLoss in losses)
            {
                //Subtract neutral loss and check if ion is within FT mass range
                double subtractedLoss = (double)nLoss;
                double newMass = ion - subtractedLoss;
                // The rounded index of the mass before the water or ammonia losses becomes the key
                // that groups those loss m/z values together.
                int currentRoundedIonMass = ChemicalUtils.CalculateIndex(newMass);
                if (newMass >= (firstPeak - 1.5) && newMass <= (lastPeak + 1.5))
                {
                    if (allHash.Add(newMass))
                    {
                        allIons.Add(newMass);
                    }
                    if (ionHash.Add(newMass))
                    {
                        ions.Add(newMass);
                    }

                    //Calculate neutral toll hetero losses on neutral loss ions
                    if (((setting.UseWaterLosses && possibleWaterLosses > 0) || (setting.UseAmmoniaLosses && possibleAmoniaLosses > 0)))
                    {
                        CalculatePossibleNeutralLosses(newMass, possibleWaterLosses, possibleAmoniaLosses, 1, setting.UseWaterLosses, setting.UseAmmoniaLosses, massO, massH, massC, massN, neutralLossIons, currentRoundedIonMass, allIons, allHash, firstPeak, lastPeak);
                    }
                }

                //Hether ion losses
                if (charge > 2)
                {
                    CalculateHigherChargedIons(charge, ionHash, ions, possibleAmoniaLosses, possibleWaterLosses, massO, massH, massC, massN, massProton, setting, neutralLossIons, allIons, allHash, newMass, firstPeak, lastPeak);
                }
            }
            //Add no neutral loss ions (check again whether requiered since neutral loss not included in mass)
            if (losses.Count == 0)
            {
                if (ion >= (firstPeak - 1.5) && ion <= (lastPeak + 1.5))
                {
                    if (allHash.Add(ion))
                    {
                        allIons.Add(ion);
                    }
                    if (ionHash.Add(ion))
                    {
                        ions.Add(ion);
                    }
                    int currentRoundedIonMass = ChemicalUtils.CalculateIndex(ion);

                    //Calculate neutral toll hetero losses on neutral loss ions
                    if (((setting.UseWaterLosses && possibleWaterLosses > 0) || (setting.UseAmmoniaLosses && possibleAmoniaLosses > 0)))
                    {
                        CalculatePossibleNeutralLosses(ion, possibleWaterLosses, possibleAmoniaLosses, 1, setting.UseWaterLosses, setting.UseAmmoniaLosses, massO, massH, massC, massN, neutralLossIons, currentRoundedIonMass, allIons, allHash, firstPeak, lastPeak);
                    }
                }

                //Hether ion losses
                if (charge > 2)
                {
                    CalculateHigherChargedIons(charge, ionHash, ions, possibleAmoniaLosses, possibleWaterLosses, massO, massH, massC, massN, massProton, setting, neutralLossIons, allIons, allHash, ion, firstPeak, lastPeak);
                }
            }

        }

        
        /// <summary>
        /// Calculates all possible hetero ion losses
        /// </summary>
        /// <param name="charge"></param>
        /// <param name="ionHash"></param>
        /// <param name="allIons"></param>
        /// <param name="possibleAmoniaLosses"></param>
        /// <param name="possibleWaterLosses"></param>
        /// <param name="massO"></param>
        /// <param name="massH"></param>
        /// <param name="massC"></param>
        /// <param name="massN"></param>
        /// <param name="massProton"></param>
        /// <param name="setting"></param>
        /// <param name="neutralLossIons"></param>
        /// <param name="newMass"></param>
        private void CalculateHigherChargedIons(int charge, HashSet<double> ionHash, List<double> ions, int possibleAmoniaLosses, int possibleWaterLosses,
            double massO, double massH, double massC, double massN, double massProton, InstrumentSetting setting, Dictionary<int, List<double>> neutralLossIons, List<double> allIons, HashSet<double> allHash, double newMass, double firstPeak, double lastPeak)
        {
            // The mode is fixed at "+2", so only the doubly charged form is produced and the other
            // cases never run.
            string higherChargedIons = "+2";
            switch (higherChargedIons)
            {
                case "+2":
                    AddHigherChargedIons(ionHash, ions, possibleAmoniaLosses, possibleWaterLosses, massO, massH, massC, massN, massProton, setting.UseWaterLosses, setting.UseAmmoniaLosses, newMass, 1, neutralLossIons, allIons, allHash, firstPeak, lastPeak);
                    break;
                case "+3":
                    for (int i = 1; i < charge - 1 && i < 3; i++)
                    {
                        AddHigherChargedIons(ionHash, ions, possibleAmoniaLosses, possibleWaterLosses, massO, massH, massC, massN, massProton, setting.UseWaterLosses, setting.UseAmmoniaLosses, newMass, i, neutralLossIons, allIons, allHash, firstPeak, lastPeak);
                    }
                    break;
                case "+4":
                    for (int i = 1; i < charge - 1 && i < 4; i++)
                    {
                        AddHigherChargedIons(ionHash, ions, possibleAmoniaLosses, possibleWaterLosses, massO, massH, massC, massN, massProton, setting.UseWaterLosses, setting.UseAmmoniaLosses, newMass, i, neutralLossIons, allIons, allHash, firstPeak, lastPeak);
                    }
                    break;
                case "Precursor - 1":
                    for (int i = 1; i < charge - 1; i++)
                    {
                        AddHigherChargedIons(ionHash, ions, possibleAmoniaLosses, possibleWaterLosses, massO, massH, massC, massN, massProton, setting.UseWaterLosses, setting.UseAmmoniaLosses, newMass, i, neutralLossIons, allIons, allHash, firstPeak, lastPeak);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Calculates all higher charged ions
        /// </summary>
        /// <param name="ionHash"></param>
        /// <param name="ions"></param>
        /// <param name="possibleAmoniaLosses"></param>
        /// <param name="possibleWaterLosses"></param>
        /// <param name="massO"></param>
        /// <param name="massH"></param>
        /// <param name="massC"></param>
        /// <param name="massN"></param>
        /// <param name="massProton"></param>
        /// <param name="water"></param>
        /// <param name="ammonia"></param>
        /// <param name="ion"></param>
        /// <param name="currentCharge"></param>
        /// <param name="neutralLossIons"></param>
        /// <param name="allIons"></param>
        /// <param name="allHash"></param>
        private void AddHigherChargedIons(HashSet<double> ionHash, List<double> ions, int possibleAmoniaLosses, int possibleWaterLosses,
            double massO, double massH, double massC, double massN, double massProton, bool water, bool ammonia, double ion, int currentCharge, Dictionary<int, List<double>> neutralLossIons, List<double> allIons, HashSet<double> allHash, double firstPeak, double lastPeak)
        {
            // The input ion is already singly protonated, so one extra proton gives charge 2. For
            // example, ion 1001.0 with a proton mass of about 1.007 gives (1001.0 + 1.007) / 2,
            // about 501.0.
            double newMass = ion + currentCharge * massProton;
            currentCharge++;
            double mz = newMass / currentCharge;
            if (mz >= firstPeak - 1.5 && mz <= lastPeak + 1.5)
            {
                if (allHash.Add(mz))
                {
                    allIons.Add(mz);
                }
                if (ionHash.Add(mz))
                {
                    ions.Add(mz);
                }
            
                int currentRoundedIonMass = ChemicalUtils.CalculateIndex(mz);                

                //Calculate neutral toll on neutral loss ions
                if (((water && possibleWaterLosses > 0) || (ammonia && possibleAmoniaLosses > 0)))
                {
                    // The neutral mass with the extra proton is passed, not mz, because losses are
                    // subtracted before dividing by the charge.
                    CalculatePossibleNeutralLosses(newMass, possibleWaterLosses, possibleAmoniaLosses, currentCharge, water, ammonia, massO, massH, massC, massN, neutralLossIons, currentRoundedIonMass, allIons, allHash, firstPeak, lastPeak);
                }
            }

        }
        
        /// <summary>
        /// Calculates all possible water and ammonia losses of an ion
        /// </summary>
        /// <param name="ionMass"></param>
        /// <param name="possibleWaterLosses"></param>
        /// <param name="possibleAmoniaLosses"></param>
        /// <param name="charge"></param>
        /// <param name="water"></param>
        /// <param name="ammonia"></param>
        /// <param name="massO"></param>
        /// <param name="massH"></param>
        /// <param name="massC"></param>
        /// <param name="massN"></param>
        /// <param name="neutralLossIons"></param>
        /// <param name="originalMass"></param>
        private void CalculatePossibleNeutralLosses(double ionMass, int possibleWaterLosses, int possibleAmoniaLosses, int charge,
            bool water, bool ammonia, double massO, double massH, double massC, double massN, Dictionary<int, List<double>> neutralLossIons, int originalMass, List<double> allIons, HashSet<double> allHash, double firstPeak, double lastPeak)
        {
            int waterLosses = 0;
            int ammoniaLosses = 0;

            // Water is H2O and ammonia is NH3.
            double massWater = massH + massH + massO;
            double massAmmonia = massH + massH + massH + massN;

            // Losses are added cumulatively: 1 × water up to possibleWaterLosses × water. The
            // water and ammonia losses are never combined on the same ion.
            while (water)
            {
                if (waterLosses < possibleWaterLosses)
                {
                    waterLosses++;

                    //Calculate mz
                    double m = ionMass - ((double)waterLosses * massWater);
                    double mz = m / (double)charge;

                    // Loss m/z values are recorded by rounded parent mass even when they are
                    // outside the range, but only in-range ones go into AllIons. They are never
                    // added to the Ions list.
                    if (neutralLossIons.ContainsKey(originalMass))
                    {
                        if (!neutralLossIons[originalMass].Contains(mz))
                        {
                            neutralLossIons[originalMass].Add(mz);
                        }
                    }
                    else
                    {
                        List<double> tmp = new List<double>();
                        tmp.Add(mz);
                        neutralLossIons.Add(originalMass, tmp);
                    }
                    if (mz >= firstPeak - 1.5 && mz <= lastPeak + 1.5)
                    {
                        if (allHash.Add(mz))
                        {
                            allIons.Add(mz);
                        }
                    }
                }
                else
                {
                    break;
                }
            }

            while (ammonia)
            {
                if (ammoniaLosses < possibleAmoniaLosses)
                {
                    ammoniaLosses++;

                    //Calculate mz
                    double m = ionMass - ((double)ammoniaLosses * massAmmonia);
                    double mz = m / (double)charge;

                    if (neutralLossIons.ContainsKey(originalMass))
                    {
                        if (!neutralLossIons[originalMass].Contains(mz))
                        {
                            neutralLossIons[originalMass].Add(mz);
                        }
                    }
                    else
                    {
                        List<double> tmp = new List<double>();
                        tmp.Add(mz);
                        neutralLossIons.Add(originalMass, tmp);
                    }

                    if (mz >= firstPeak - 1.5 && mz <= lastPeak + 1.5)
                    {
                        if (allHash.Add(mz))
                        {
                            allIons.Add(mz);
                        }
                    }
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// We already have ions, assuming ions.Count > 0
        /// </summary>
        /// <param name="outerLowerBound"></param>
        /// <param name="outerUpperBound"></param>
        /// <param name="tolerance"></param>
        /// <param name="ions"></param>
        public void CalculateCoveredMassArea(double outerLowerBound, double outerUpperBound, double tolerance, List<double> ions, double window)
        {
            List<double> remainingIons = new List<double>();

            //outerLowerBound and outerUpperBound are assumed to be FTMS mass area
            double lowerBound = outerLowerBound + window + 5; //5 is fix cut-off, hopefully fine
            double upperBound = outerUpperBound - window - 5; //5 is fix cut-off, hopefully fine
            // Start values for the minimum and maximum. If no ion falls in the inner band, first
            // stays 10000 and last stays 0.
            double first = 10000.0;
            double last = 0.0;
            double sum = 0.0;
            double tolHalf = tolerance / 2.0;
            double lastIonBoundary = 0.0;
            // The ions must be sorted ascending, both for the overlap merge and for the early
            // break.
            foreach (double ion in ions)
            {
                double lower = ion - tolHalf;
                double upper = ion + tolHalf;

                //bounds defined by FTMS2, but to be used in the cyclic fragment search FTMS1
                if (upper >= outerLowerBound && upper <= lowerBound)
                {
                    remainingIons.Add(ion);
                }
                else if (lower >= upperBound && lower <= outerUpperBound)
                {
                    remainingIons.Add(ion);
                }
                else if (upper > lowerBound && lower <= upperBound)
                {
                    if (ion < first)
                    {
                        first = ion;
                    }
                    if (ion > last)
                    {
                        last = ion;
                    }

                    // Overlapping tolerance windows are merged. For example, with tolerance 0.02,
                    // ions 500.00 and 500.01 give 0.02 + (500.02 - 500.01) = 0.03, not 0.04.
                    if (lower > lastIonBoundary)
                    {
                        sum += tolerance;
                    }
                    else if (lower <= lastIonBoundary)
                    {
                        sum += (upper - lastIonBoundary);
                    }

                    lastIonBoundary = upper;
                }
                else if (lower > outerUpperBound)
                {
                    break;
                }
            }

            this.FirstIonIncludedInMassAreaCalculation = first;
            this.LastIonIncludedInMassAreaCalculation = last;
            this.RemainingIons = remainingIons;
            this.FixedCoveredMassArea = sum;
        }
    }

    #endregion
}
