/*
 * Holds one modification on a residue: title, residue character, position, optional Id and a
 * probability. A static RelevanceBorder shared by all instances decides IsRelevant, and ToString
 * shows the probability as one of three bands.
 */
using System;
using System.Xml.Serialization;

namespace GARSANO.apQuant.Utils.FileTypes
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
                // Bands are half-open: below 25 is Low, 25 up to just under 75 is Medium, 75 and
                // above is High; 74.9 gives Medium.
                if (Probability < 25)
                {
                    return "Low";
                }

                if (Probability < 75)
                {
                    return "Medium";
                }

                return "High";
            }
        }

        public int Position { get; set; }

        /// <summary>
        /// Static, so setting it once changes IsRelevant for every Modification at the same time.
        /// </summary>
        public static double RelevanceBorder { get; set; }

        public Modification(string title, char aa, float probability, int position, int id = 0)
        {
            Id = id;
            Title = title;
            Aa = aa;
            Probability = probability;
            Position = position;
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
            // Residue 'S', position 12, title "Phospho", probability 80 gives "S12(Phospho):High".
            return Aa + Position.ToString() + "(" + Title + "):" + ProbabilityString;
        }

        public bool IsRelevant()
        {
            return Probability >= RelevanceBorder;
        }
    }
}
