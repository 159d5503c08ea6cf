/*
 * Describes one modification on a peptide: its title, residue, position, id and a probability.
 * Relevance is judged against one static RelevanceBorder shared by every instance.
 */
using System;

using GARSANO.Peakjuggler.Utils.GenericComparers;

namespace GARSANO.Peakjuggler.Utils.FileTypes
{
    [Serializable]
    public class Modification
    {
        public readonly string Title;
        public readonly char Aa;

        public int Id { get; set; }
        public float Probability { get; set; }

        public string ProbabilityString
        {
            get
            {
                // Below 25 gives Low, 25 up to but not including 75 gives Medium, and 75 or more
                // gives High.
                if (this.Probability < 25)
                    return "Low";
                return this.Probability < 75 ? "Medium" : "High";
            }
        }

        public int Position { get; set; }

        /// <summary>
        /// A static value, so changing it changes IsRelevant and Peak.SearchName for every
        /// modification at once.
        /// </summary>
        public static double RelevanceBorder { get; set; }

        public Modification(string title, char aa, float probability, int position, int id = 0)
        {
            this.Id = id;
            this.Title = title;
            this.Aa = aa;
            this.Probability = probability;
            this.Position = position;
        }

        public Modification(Modification m)
        {
            Id = m.Id;
            Title = m.Title;
            Aa = m.Aa;
            Probability = m.Probability;
            Position = m.Position;
        }

        public override string ToString()
        {
            // For residue S, position 3, title T and probability 98 this gives "S3(T):High".
            return this.Aa + this.Position.ToString() + "(" + this.Title + "):" + this.ProbabilityString;
        }

        public bool IsRelevant()
        {
            // Inclusive: a probability equal to RelevanceBorder counts as relevant.
            return this.Probability >= Modification.RelevanceBorder;
        }
    }
}
