namespace MSAmanda.Utils
{
    #region Protein

    /// <summary>
    /// A protein class lasting only through the search iteration
    /// </summary>
    public class Protein
    {
        /// <summary>
        /// The protein sequence in one letter code
        /// </summary>
        public readonly string Sequence;

        /// <summary>
        /// The accession of the protein
        /// </summary>
        public readonly string Identifier;

        /// <summary>
        /// A protein constructor
        /// </summary>
        /// <param name="s">The protein sequence</param>
        /// <param name="id">Its accession</param>
        public Protein(string s, string id)
        {            
            Sequence = s;
            Identifier = id;
        }

        public Protein Clone()
        {
            // Strings are immutable, so sharing them gives an independent copy.
            Protein p = new Protein(Sequence, Identifier);
            return p;
        }
    }

    #endregion
}
