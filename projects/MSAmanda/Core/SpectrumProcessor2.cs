/*
 * Scores database peptides against each spectrum in Spectra and returns one Result per spectrum
 * holding its best-ranked peptides. CalculateScores first reduces each spectrum to per-window
 * intensity picks at several depths. GetBestNPeptidesForSpectrum then enumerates the allowed count
 * vectors over Modifications, subtracts those masses from the precursor mass and looks up database
 * peptides of the remaining mass. Each candidate sequence is checked for the needed residues, its
 * modifications are laid out position by position in every allowed arrangement, and each
 * arrangement is scored at the picking depths. Per spectrum, the search shares a score dictionary
 * keyed by score, where lower is better, and a record of sequence and count-vector pairs already
 * scored, so repeated hits only add protein references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using MSAmanda.Utils;

namespace MSAmanda.Core
{
   public class SpectrumProcessor2
   {
      private char[] aasToReplace = new char[] { 'B', 'Z', 'X' };

      public List<Spectrum> Spectra { get; set; }
      public Tolerance MassToleranceMS1 { get; set; }
      public Tolerance MassToleranceMS2 { get; set; }
      public Modification[] Modifications { get; set; }
      public double WindowSize { get; set; }
      public int PickingDepthMin { get; set; }
      public int PickingDepthMax { get; set; }
      public int MaxModifs { get; set; }
      public int MaxDynModifs { get; set; }
      public int MaxNumberNeutralLoss { get; set; }
      public int MaxNumberNeutralLossModifications { get; set; }

      /// <summary>
      /// Per-spectrum values computed once in CalculateScores and copied into every peptide
      /// scoring: LowerBound and UpperBound widen the smallest and largest fragment masses by the
      /// MS2 tolerance, Epsilon is the width of that tolerance around the uncharged precursor mass,
      /// and MassWindow is the span between the two bounds.
      /// </summary>
      private struct InformationForEachPeptide
      {
         public double LowerBound;
         public double UpperBound;

         public double Epsilon;
         public Spectrum Spectrum;
         public double MassWindow;
      }

      /// <summary>
      /// Holds the ranked peptides of the spectrum being processed; it is replaced for each
      /// spectrum and that same instance is handed to the spectrum's Result.
      /// </summary>
      private SortedDictionary<double, List<Peptide>> Scores { get; set; }
      public int MaxRank { get; set; }
      public ChemicalData ChemicalData { get; set; }

      Dictionary<string, TimeSpan> RuntimeInfo { get; set; }

      /// <summary>
      /// The constructor sets -1, which keeps the MS1 tolerance for the precursor search; any other
      /// value switches that search to a Dalton window derived from it.
      /// </summary>
      public double mzForSecondSearch { get; set; }

      public SpectrumProcessor2()
      {
         Spectra = new List<Spectrum>();
         mzForSecondSearch = -1;
      }

      public List<Result> CalculateScores(CancellationToken token)
      {
         var results = new List<Result>();
         foreach (var spectrum in this.Spectra)
         {
            // All four values use the MS2 tolerance, Epsilon included, even though it is taken
            // around the precursor mass.
            var info = new InformationForEachPeptide
            {
               LowerBound = ChemicalUtils.CalculateLowerBound(spectrum.Masses.Min, MassToleranceMS2),
               UpperBound = ChemicalUtils.CalculateUpperBound(spectrum.Masses.Max, MassToleranceMS2),
               Epsilon = ChemicalUtils.CalculateUpperBound(spectrum.UnchargedPepMass, MassToleranceMS2) - ChemicalUtils.CalculateLowerBound(spectrum.UnchargedPepMass, MassToleranceMS2),
               Spectrum = spectrum,
               MassWindow = ChemicalUtils.CalculateUpperBound(spectrum.Masses.Max, MassToleranceMS2) - ChemicalUtils.CalculateLowerBound(spectrum.Masses.Min, MassToleranceMS2)
            };

            var reachableIntensities = new List<double>();
            // reachableIntensities is filled in parallel with the returned list: entry k holds the
            // summed intensity of the peaks in picked set k.
            List<SortedSet<double>> myPickedSpectra = GetPickedSpectra(spectrum, reachableIntensities);

            Scores = new SortedDictionary<double, List<Peptide>>();

            int nrPeptides = GetBestNPeptidesForSpectrum(myPickedSpectra, reachableIntensities, spectrum, info, Scores, token);

            var result = new Result();
            result.Scores = Scores;
            result.SpectrumID = spectrum.SpectrumId.ToString();
            result.Title = spectrum.Title;
            result.MOverZ = spectrum.MOverZ;
            result.Charge = spectrum.Charge;
            result.NrPeptides = nrPeptides;
            result.RetentionTime = spectrum.RT;
            results.Add(result);
         }
         return results;
      }

      /// <summary>
      /// Walks the modification count vectors like an odometer whose last digit turns fastest, and
      /// returns how many new sequence and count-vector pairs were scored. With two dynamic
      /// modifications, MaxModifs 2 and MaxDynModifs 2, the vectors visited are 00, 01, 02, 10, 11,
      /// 20; after that no digit can advance and the loop ends. The all-zero vector is visited
      /// first.
      /// </summary>
      private int GetBestNPeptidesForSpectrum(List<SortedSet<double>> pickedSpectra, List<double> reachableIntensities, Spectrum original, InformationForEachPeptide info, SortedDictionary<double, List<Peptide>> myScores, CancellationToken token)
      {
         // Maps each peptide sequence scored for this spectrum to the count strings it was scored
         // with; shared by all mass lookups, so a sequence found in several proteins is scored
         // once per count vector.
         var searchPeptides = new Dictionary<string, List<string>>();
         var combinationsDone = false;
         var searchedPeps = 0;
         var maxIndex = Modifications.Length - 1;
         // occurrences[i] is how many times Modifications[i] is assumed on the peptide;
         // dynModifCounter tracks the sum over non-fixed modifications so the increment step can
         // respect MaxDynModifs.
         int[] occurrences = new int[Modifications.Length];
         int dynModifCounter = 0;
         while (!combinationsDone)
         {
            if (CheckCombination(occurrences))
            {
               double currentMass = original.UnchargedPepMass;
               // occ concatenates the counts, e.g. 0, 2, 1 becomes "021", and is the key recorded
               // in searchPeptides.
               StringBuilder occ = new StringBuilder();
               // Per residue letter, how many modified copies the peptide must contain;
               // modifications whose AA is blank or zero add nothing here.
               Dictionary<char, int> neededAA = new Dictionary<char, int>();
               for (int o = 0; o < occurrences.Length; o++)
               {

                  occ.Append(occurrences[o]);
                  if (occurrences[o] > 0)
                  {
                     if (ChemicalData.UseMonoisotopicMass)
                     {
                        currentMass -= Modifications[o].MonoMass * occurrences[o];
                     }
                     else
                     {
                        currentMass -= Modifications[o].AvgMass * occurrences[o];
                     }
                     if (Modifications[o].AA != ' ' && Modifications[o].AA != 0)
                     {
                        if (neededAA.ContainsKey(Modifications[o].AA))
                        {
                           neededAA[Modifications[o].AA] += occurrences[o];
                        }
                        else
                        {
                           neededAA.Add(Modifications[o].AA, occurrences[o]);
                        }
                     }
                  }
               }
               token.ThrowIfCancellationRequested();

               // The precursor mass minus the assumed modification masses is the unmodified
               // peptide mass to look up; vectors leaving 50 or less are not searched.
               if (currentMass > 50)
               {
                  var counter = GetBestNPeptidesForSpectrumWithSpecificMass(currentMass, pickedSpectra, reachableIntensities, occurrences, myScores, info, searchPeptides, occ.ToString(), neededAA);
                  searchedPeps += counter;

               }
            }

            var incremented = false;

            for (int i = maxIndex; i >= 0; i--)
            {
               //no need to check Terminal, is done in CheckCombination
               if (occurrences[i] < MaxModifs && (Modifications[i].Fixed || dynModifCounter < MaxDynModifs) && ((!Modifications[i].CTerminal && !Modifications[i].NTerminal) || occurrences[i] == 0))
               {
                  if (!Modifications[i].Fixed)
                  {
                     dynModifCounter++;
                  }
                  occurrences[i]++;
                  incremented = true;
                  break;
               }
               else
               {
                  if (!Modifications[i].Fixed)
                  {
                     dynModifCounter -= occurrences[i];
                  }
                  occurrences[i] = 0;
               }
            }
            // When even the first digit had to reset, every vector has been visited.
            if (!incremented)
            {
               combinationsDone = true;
            }
         }
         return searchedPeps;
      }

      /// <summary>
      /// Looks up every indexed database mass within the precursor tolerance of currentMass and
      /// returns the summed count of newly scored sequence and count-vector pairs.
      /// </summary>
      private int GetBestNPeptidesForSpectrumWithSpecificMass(double currentMass, List<SortedSet<double>> pickedSpectra, List<double> reachableIntensities, int[] occurrences, SortedDictionary<double, List<Peptide>> globalBestScores, InformationForEachPeptide info, Dictionary<string, List<string>> searchPeptides, string occString, Dictionary<char, int> neededAA)
      {
         int counter = 0;
         var lower = ChemicalUtils.CalculateLowerBound(currentMass, MassToleranceMS1);
         var upper = ChemicalUtils.CalculateUpperBound(currentMass, MassToleranceMS1);

         // The Dalton tolerance is mzForSecondSearch halved and multiplied by the precursor
         // charge, e.g. 1.0 at charge 2 gives a tolerance of 1.0 Da.
         if (mzForSecondSearch != -1)
         {
            var tol = new Tolerance(mzForSecondSearch / 2 * info.Spectrum.Charge, "DA");
            lower = ChemicalUtils.CalculateLowerBound(currentMass, tol);
            upper = ChemicalUtils.CalculateUpperBound(currentMass, tol);
         }

         // Each mass returned between lower and upper must have an entry in Indices, or the search
         // stops with an exception.
         var possibleMasses = this.ChemicalData.LoadedMasses.GetViewBetween(lower, upper);
         foreach (var tmp in possibleMasses)
         {
            var transformedMass = (double)tmp;
            if (this.ChemicalData.Indices.ContainsKey(transformedMass))
            {
               var indices = ChemicalData.Indices[transformedMass];
               foreach (var index in indices)
               {
                  var addedPeptide = HandleSingleIndex(index, globalBestScores, occurrences, info, pickedSpectra, reachableIntensities, searchPeptides, occString, neededAA);
                  counter += addedPeptide;
               }
            }
            else
            {
               throw new Exception("Cannot find mass " + transformedMass);
            }
         }
         return counter;
      }

      /// <summary>
      /// Turns one database hit into a concrete sequence, records it for this spectrum and, if the
      /// count vector is new for that sequence, scores all modification layouts. Returns 1 when a
      /// new pair is recorded, otherwise 0.
      /// </summary>
      private int HandleSingleIndex(DBIndex index, SortedDictionary<double, List<Peptide>> globalBestScores, int[] occurrences, InformationForEachPeptide info, List<SortedSet<double>> pickedSpectra, List<double> reachableIntensities, Dictionary<string, List<string>> searchPeptides, string occString, Dictionary<char, int> neededAA)
      {
         var sequence = ChemicalData.Proteins[index.ProteinIndex].Sequence.Substring(index.Start, index.Length);
         var counter = 0;


         var xbz = new char[] { 'X', 'B', 'Z' };
         var changed = new Dictionary<int, char>();

         // Each X, B or Z is replaced, left to right, by the next entry of index.ChangedAAs, and
         // changed keeps the original letter by position; e.g. "PEXTBK" with entries L and D
         // becomes "PELTDK" with changed {2: X, 4: B}.
         int idx = sequence.IndexOfAny(xbz);
         if (idx != -1)
         {
            var chars = sequence.ToCharArray();
            var j = 0;

            while (idx != -1)
            {
               chars[idx] = index.ChangedAAs[j];
               changed.Add(idx, sequence[idx]);
               j++;
               idx = sequence.IndexOfAny(xbz, idx + 1);
            }
            sequence = new string(chars);
         }
         // Skips sequences with fewer copies of a residue than the count vector modifies.
         if (IsCombinationOkForPeptide(sequence, neededAA))
         {
            var break1 = false;
            // A sequence already seen for this spectrum gets the current protein added to every
            // stored peptide with that sequence, even when this count vector was scored before, so
            // shared peptides collect all their proteins.
            if (searchPeptides.ContainsKey(sequence))
            {
               //always in list
               foreach (var tempScore in globalBestScores.Keys)
               {
                  foreach (var entry in globalBestScores[tempScore])
                  {
                     if (entry.Sequence == sequence)
                     {
                        entry.ProteinDBIndices.Add(ChemicalData.Proteins[index.ProteinIndex].Identifier);
                        entry.ProteinIndices.Add(index.ProteinIndex);

                        //in case they are always the same
                        if (!entry.Substitutions.ContainsKey(ChemicalData.Proteins[index.ProteinIndex].Identifier))
                        {
                           entry.Substitutions.Add(ChemicalData.Proteins[index.ProteinIndex].Identifier, changed);
                        }
                     }
                  }
               }

               // Scoring again with the same count string would repeat work, so the method returns
               // 0 after the protein bookkeeping.
               if (searchPeptides[sequence].Contains(occString))
               {
                  break1 = true;
               }
               else
               {
                  searchPeptides[sequence].Add(occString);
                  counter++;
               }
            }
            else
            {
               searchPeptides.Add(sequence, new List<string>() { occString });
               counter++;
            }
            if (break1)
            {
               return counter;
            }
            GenerateCombinationsForPeptide(sequence, occurrences, globalBestScores, info, index, pickedSpectra, reachableIntensities, changed);
         }
         return counter;
      }

      /// <summary>
      /// True when, for every residue in neededAA, the sequence holds at least the needed number of
      /// copies; an empty neededAA always passes, while needing two M fails for "MPEK".
      /// </summary>
      private bool IsCombinationOkForPeptide(string sequence, Dictionary<char, int> neededAA)
      {
         foreach (var AA in neededAA.Keys)
         {
            if (sequence.Count((x) => x == AA) < neededAA[AA])
            {
               return false;
            }
         }
         return true;
      }

      /// <summary>
      /// Builds the same digit string as occ in GetBestNPeptidesForSpectrum, e.g. {1, 0, 3} gives
      /// "103".
      /// </summary>
      private string CreateOccurrenceString(int[] occ)
      {
         string ret = "";
         for (int i = 0; i < occ.Length; i++)
         {
            ret += occ[i];
         }
         return ret;
      }

      /// <summary>
      /// Lays out the count vector on the sequence: specificCombination has slot 0 for the N
      /// terminus, slots 1 to Length for the residues and the last slot for the C terminus. Fully
      /// determined modifications are placed directly; for a dynamic modification with more
      /// candidate residues than copies, the position choices are enumerated afterwards. Any
      /// conflict with the sequence ends the method without scoring.
      /// </summary>
      private void GenerateCombinationsForPeptide(string sequence, int[] occurrences, SortedDictionary<double, List<Peptide>> globalBestScores, InformationForEachPeptide info, DBIndex index, List<SortedSet<double>> pickedSpectra, List<double> reachableIntensities, Dictionary<int, char> substitutions)
      {
         var specificCombination = new Modification[sequence.Length + 2];
         var permutations = new List<Permutations>();
         // Exactly one entry is added to permutations per modification, null when nothing needs
         // choosing, so permutations[i] stays aligned with Modifications[i] and occurrences[i] in
         // the loop below.
         for (int j = 0; j < Modifications.Length; j++)
         {
            if (Modifications[j].CTerminal)
            {
               if (occurrences[j] != 0)
               {
                  if (Modifications[j].AA != ' ' && Modifications[j].AA != sequence[sequence.Length - 1] && Modifications[j].AA != 0) //or terminal
                  {
                     return;
                  }
                  permutations.Add(null);
                  specificCombination[specificCombination.Length - 1] = Modifications[j];
               }
               else
               {
                  permutations.Add(null);
               }
            }
            else if (Modifications[j].NTerminal)
            {
               if (occurrences[j] != 0)
               {
                  // A protein-terminal N-terminal modification needs the peptide to start the
                  // protein, or to start at position 1 when the protein begins with M.
                  if (Modifications[j].ProteinTerminus && index.Start != 0 && index.Start != 1)
                  {
                     return;
                  }
                  else if (Modifications[j].ProteinTerminus && index.Start == 1 && ChemicalData.Proteins[index.ProteinIndex].Sequence[0] != 'M')
                  {
                     return;
                  }
                  if (Modifications[j].AA != ' ' && Modifications[j].AA != sequence[0] && Modifications[j].AA != 0) //or terminal
                  {
                     return;
                  }
                  permutations.Add(null);
                  specificCombination[0] = Modifications[j];
               }
               else
               {
                  permutations.Add(null);
               }
            }
            else if (occurrences[j] == 0)
            {
               if (Modifications[j].Fixed && sequence.Contains(Modifications[j].AA))
               {
                  return; //if amino acid is possibly modified, it cannot be of the specified type if it is not modified
               }
               permutations.Add(null);
            }
            else
            {
               // When every matching residue must carry the modification, all are placed, and a
               // slot already taken rejects the layout. A dynamic modification with more residues
               // than copies gets a list of position choices; fewer residues than copies, or a
               // fixed modification not covering all its residues, cannot be laid out.
               var numberOfMods = sequence.Count((x) => x == Modifications[j].AA);

               if (numberOfMods == occurrences[j])
               {
                  permutations.Add(null);
                  var index2 = sequence.IndexOf(Modifications[j].AA);
                  while (index2 > -1)
                  {
                     if (specificCombination[index2 + 1] != null)
                     {
                        return;
                     }
                     specificCombination[index2 + 1] = Modifications[j];
                     index2 = sequence.IndexOf(Modifications[j].AA, index2 + 1);
                  }
               }
               else if (!Modifications[j].Fixed && numberOfMods > occurrences[j])
               {
                  var perm = ChemicalUtils.GetAscendingPermutations(numberOfMods, occurrences[j]);
                  permutations.Add(perm);
               }
               else
               {
                  return;
               }
            }
         }

         // occCombination picks one element from each non-null permutation list and advances like
         // an odometer from the last modification; each pick is applied to a fresh clone of the
         // fixed layout.
         var occCombination = new int[occurrences.Length];
         var combinationsDone = false;
         while (!combinationsDone)
         {
            var comb = (Modification[])specificCombination.Clone();

            var failed = false;
            for (int i = 0; i < occCombination.Length; i++)
            {
               if (permutations[i] != null)
               {
                  comb = AssignPermutation(permutations[i].Elements[occCombination[i]], comb, Modifications[i], sequence);
                  if (comb == null)
                  {
                     failed = true;
                     break;
                  }
               }
            }

            if (!failed)
            {
               // Every counted modification must occupy exactly one slot; a mismatch stops the
               // search with an exception naming the peptide and scan.
               if ((occurrences.Sum()) != comb.Where((x) => x != null).Count())
               {
                  throw new Exception("Modification Combo failed for peptide " + sequence + " in spectrum " + info.Spectrum.ScanNumber);
               }
               CalculateScoreForPeptide(sequence, comb, occurrences, globalBestScores, info, index, pickedSpectra, reachableIntensities, substitutions);
            }
            var incremented = false;
            for (int i = occCombination.Length - 1; i >= 0; i--)
            {
               if (permutations[i] != null && occCombination[i] < permutations[i].Elements.Count - 1)
               {
                  occCombination[i]++;
                  incremented = true;
                  break;
               }
               else
               {
                  occCombination[i] = 0;
               }
            }
            if (!incremented)
            {
               combinationsDone = true;
            }
         }
      }

      /// <summary>
      /// Scores one laid-out peptide against the picked peak sets from the deepest picking depth
      /// down to the shallowest and keeps the lowest score with its matched ions and mass
      /// differences. Lower scores are better, and only a score below 1 is entered into
      /// globalBestScores.
      /// </summary>
      private void CalculateScoreForPeptide(string sequence, Modification[] specificCombination, int[] occurrences, SortedDictionary<double, List<Peptide>> globalBestScores, InformationForEachPeptide info, DBIndex dbIndex, List<SortedSet<double>> pickedSpectra, List<double> reachableIntensities, Dictionary<int, char> subst)
      {
         var pep = new Peptide(info.Spectrum.UnchargedPepMass, sequence, info.Spectrum.Charge, specificCombination, dbIndex.ProteinIndex, ChemicalData.Proteins[dbIndex.ProteinIndex].Identifier, occurrences, dbIndex.MissedCleavages, MaxNumberNeutralLoss, MaxNumberNeutralLossModifications, info.LowerBound, info.UpperBound, info.Epsilon, WindowSize, ChemicalData.CurrentInstrumentSetting, ChemicalUtils.AminoAcids, ChemicalData.UseMonoisotopicMass, subst, true);
         var currentScore = 10000.0;
         var currentPep = new Peptide(pep);
         List<double> currentAvgMassDiffPPM = null;
         var prot = new IntensityRelatedBinomScore();
         prot.CurrentSpectrum = info.Spectrum;
         prot.MassToleranceMS2 = MassToleranceMS2;
         prot.Peptide = pep;
         prot.MassWindow = info.MassWindow;
         int i = pickedSpectra.Count - 1;


         KeyValuePair<double, KeyValuePair<Peptide, List<double>>> result;
         for (i = pickedSpectra.Count - 1; i >= 0; i--)
         {
            prot.PickedPeaks = new List<double>(pickedSpectra[i]);
            prot.PossibleReachableIntensity = reachableIntensities[i];
            result = prot.CalculateScore();

            // If the deepest picked set already gives exactly 1, the other depths are not tried
            // and the peptide is not ranked.
            if (result.Key == 1 && i == pickedSpectra.Count - 1)
            {
               break;
            }
            else if (result.Key < currentScore)
            {
               currentScore = result.Key;

               currentPep.MatchedIons = result.Value.Key.MatchedIons;

               currentAvgMassDiffPPM = result.Value.Value;
            }
         }


         if (currentScore < 1)
         {
            currentPep.AvgMassDiffPPM = currentAvgMassDiffPPM.Average();
            // The dictionary is keyed by score, so MaxRank limits the number of distinct scores
            // kept, not of peptides; a new score enters while fewer keys exist or when it does not
            // exceed the worst stored one.
            if (globalBestScores.Keys.Count < this.MaxRank || currentScore <= globalBestScores.Keys.Max())
            {
               if (!globalBestScores.ContainsKey(currentScore))
               {
                  globalBestScores.Add(currentScore, new List<Peptide>() { currentPep });
               }
               else
               {
                  // At an existing score, a peptide with the same sequence counts as a duplicate
                  // unless some position where both carry a modification holds modifications with
                  // different IDs; positions modified in only one of them do not count.
                  var hstm = true;
                  foreach (var storedPeptide in globalBestScores[currentScore])
                  {
                     if (storedPeptide.Sequence == currentPep.Sequence)
                     {
                        hstm = false;
                        for (var j = 0; j < currentPep.Modifications.Length; j++)
                        {
                           if (currentPep.Modifications[j] != storedPeptide.Modifications[j] && currentPep.Modifications[j] != null && storedPeptide.Modifications[j] != null)
                           {
                              if (currentPep.Modifications[j].ID != storedPeptide.Modifications[j].ID)
                              {
                                 hstm = true;
                                 break;
                              }
                           }
                        }
                     }
                  }
                  if (hstm)
                  {
                     if (globalBestScores.ContainsKey(currentScore))
                     {
                        globalBestScores[currentScore].Add(currentPep);
                     }
                  }
               }
               // Drops the worst score with all its peptides. With MaxRank 2, keys 0.01 and 0.05
               // and a new 0.03, the new score is added, giving three keys, and 0.05 is removed.
               if (globalBestScores.Keys.Count > this.MaxRank)
               {
                  globalBestScores.Remove(globalBestScores.Keys.Max());
               }
            }
         }
      }

      /// <summary>
      /// Places modif on the residues of its letter chosen by permutation, where a value k means
      /// the k-th such residue counted from 0; entries are matched in turn, so one smaller than its
      /// predecessor is never reached. In "ASKSS" with letter S, {0, 2} sets slots 2 and 5. Returns
      /// null if a chosen slot is taken, otherwise the same array, now changed.
      /// </summary>
      private Modification[] AssignPermutation(int[] permutation, Modification[] specificCombination, Modification modif, string sequence)
      {
         var index = sequence.IndexOf(modif.AA);
         var i = 0;
         int j = 0;
         while (index != -1 && j < permutation.Length)
         {
            if (permutation[j] == i)
            {
               if (specificCombination[index + 1] != null)
               {
                  return null;
               }
               specificCombination[index + 1] = modif;
               j++;
            }
            i++;
            index = sequence.IndexOf(modif.AA, index + 1);
         }
         return specificCombination;
      }

      #region Checks
      /// <summary>
      /// Rejects count vectors no peptide could carry. Among terminal modifications, at most one
      /// per terminus may be used, a fixed one must be used once, and a dynamic one at most once.
      /// Other modifications are summed by Title, each total limited to MaxModifs, and all
      /// non-fixed counts together to MaxDynModifs.
      /// </summary>
      private bool CheckCombination(int[] occurrences)
      {
         var titleToOccurences = new Dictionary<string, int>();
         var nTermFound = false;
         var cTermFound = false;
         var dynamicOccurences = 0;

         var protTerm = false;
         var semiPresent = false;

         for (var i = 0; i < occurrences.Length; i++)
         {
            if (occurrences[i] != 0 || Modifications[i].Fixed)
            {
               if (!Modifications[i].Fixed)
               {
                  dynamicOccurences += occurrences[i];
               }
               //increment  titles
               if (Modifications[i].CTerminal)
               {
                  if (occurrences[i] == 1)
                  {
                     if (cTermFound)
                     {
                        return false;
                     }
                     cTermFound = true;
                  }

                  if (Modifications[i].Fixed && occurrences[i] != 1)
                  {
                     return false;
                  }

                  if (!Modifications[i].Fixed && occurrences[i] > 1)
                  {
                     return false;
                  }
               }
               else if (Modifications[i].NTerminal)
               {
                  if (occurrences[i] == 1)
                  {
                     if (nTermFound)
                     {
                        return false;
                     }
                     nTermFound = true;
                     if (Modifications[i].ProteinTerminus)
                     {
                        protTerm = true;
                     }
                  }
                  if (Modifications[i].Fixed && occurrences[i] != 1 && !Modifications[i].SemiFixed)
                  {
                     return false;
                  }

                  if (!Modifications[i].Fixed && occurrences[i] > 1)
                  {
                     return false;
                  }
                  // A semi-fixed N-terminal modification may be left out only if a
                  // protein-terminal N-terminal modification is used instead; semiPresent and
                  // protTerm are compared after the loop.
                  if (Modifications[i].SemiFixed && occurrences[i] == 0)
                  {
                     semiPresent = true;
                  }
               }
               else
               {
                  if (titleToOccurences.ContainsKey(this.Modifications[i].Title))
                  {
                     titleToOccurences[this.Modifications[i].Title] += occurrences[i];
                  }
                  else
                  {
                     titleToOccurences.Add(this.Modifications[i].Title, occurrences[i]);
                  }
                  if (titleToOccurences[this.Modifications[i].Title] > MaxModifs)
                  {
                     return false;
                  }
               }

               if (dynamicOccurences > MaxDynModifs)
               {
                  return false;
               }
            }
         }

         if (semiPresent && !protTerm)
         {
            return false;
         }
         return true;
      }

      #endregion

      /// <summary>
      /// Splits the spectrum into windows of WindowSize Da and keeps, per window, the
      /// PickingDepthMax - PickingDepthMin + 1 most intense peaks. Returned set k and
      /// reachableIntensities[k] collect, over all windows, the strongest PickingDepthMin + k peaks
      /// and their summed intensity.
      /// </summary>
      private List<SortedSet<double>> GetPickedSpectra(Spectrum spectrum, List<double> reachableIntensities)
      {
         List<SortedSet<double>> pickedSpectra = new List<SortedSet<double>>(); //go from the strongest peak n-times (chemdata)

         double lower = spectrum.Masses.Min - 0.0001;

         var windowSize = WindowSize;
         var peptideWindow = PickingDepthMax - PickingDepthMin + 1;
         // The loop runs max + 1 windows. With masses 200.5 to 650 and WindowSize 100, lower is
         // 200.4999 and max = ceil(449.5001 / 100) = 5, so six windows start at 200.4999, 300.4999
         // up to 700.4999, the last one empty.
         var max = (int)Math.Ceiling((spectrum.Masses.Max - lower) / windowSize);

         for (int i = 0; i <= max; i++)
         {
            var currentView = spectrum.Masses.GetViewBetween(lower, lower + windowSize);
            // Maps intensity to masses, so tied peaks share a key, and ascending order makes
            // Keys.Min the weakest kept peak.
            var top10Peak = new SortedDictionary<double, List<double>>();

            int count = 0;
            foreach (var tempDouble in currentView)
            {
               var myDouble = (double)tempDouble;
               // Peak intensity is read from spectrum.Peaks at the index CalculateIndex gives for
               // the mass.
               int index = ChemicalUtils.CalculateIndex(myDouble);
               if (count < peptideWindow)
               {
                  if (top10Peak.ContainsKey(spectrum.Peaks[index]))
                  {
                     top10Peak[spectrum.Peaks[index]].Add(myDouble);
                  }
                  else
                  {
                     top10Peak.Add(spectrum.Peaks[index], new List<double>() { myDouble });
                  }
                  count++;
               }
               else
               {
                  // Once full, a peak replaces the weakest kept one only if strictly more intense;
                  // among tied weakest masses the earliest added is dropped.
                  if (spectrum.Peaks[index] > top10Peak.Keys.Min())
                  {
                     if (count >= peptideWindow)
                     {
                        if (top10Peak[top10Peak.Keys.Min()].Count > 1)
                        {
                           top10Peak[top10Peak.Keys.Min()].RemoveAt(0);
                        }
                        else
                        {
                           top10Peak.Remove(top10Peak.Keys.Min());
                        }
                     }
                     if (top10Peak.ContainsKey(spectrum.Peaks[index]))
                     {
                        top10Peak[spectrum.Peaks[index]].Add(myDouble);
                     }
                     else
                     {
                        top10Peak.Add(spectrum.Peaks[index], new List<double>() { myDouble });
                     }
                  }
               }

            }
            var windowCounter = 0;
            // windowCounter equals j - PickingDepthMin; the sets and their sums are created while
            // the first window is handled and extended by later windows.
            for (int j = PickingDepthMin; j <= PickingDepthMax; j++)
            {
               if (pickedSpectra.Count <= windowCounter)
               {
                  pickedSpectra.Add(new SortedSet<double>());
                  reachableIntensities.Add(0);
               }
               int counter = 0;
               // Walks intensities from strongest down and stops once j masses are taken, also
               // inside a list of tied masses.
               foreach (var key in top10Peak.Keys.Reverse())
               {
                  if (counter >= j)
                  {
                     break; //exit
                  }
                  foreach (var tmp in top10Peak[key])
                  {
                     var val = (double)tmp;
                     if (counter < j)
                     {
                        pickedSpectra[windowCounter].Add(val);
                        var tmpIndex = ChemicalUtils.CalculateIndex(val);
                        reachableIntensities[windowCounter] = reachableIntensities[windowCounter] + spectrum.Peaks[tmpIndex];

                        counter++;
                     }
                  }
               }
               windowCounter++;
            }
            lower += WindowSize;
         }
         return pickedSpectra;
      }
   }
}
