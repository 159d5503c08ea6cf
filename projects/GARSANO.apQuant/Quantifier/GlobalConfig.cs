namespace GARSANO.apQuant.Quantifier
{
    /// <summary>
    /// Data stored without the version key predates versioning, so a missing key is treated as the
    /// older storage format.
    /// </summary>
    public static class GlobalConfig
    {
        /// <summary>
        /// This is the key for a properties file representing the version of the RawFileReaders used to generate xic data 
        /// No versioning was used before 2024_09, so the property file should lack this key for data generated prior to 2024_09.
        /// </summary>
        public static string apQuantXicStorageVersionKey = "apQuantXicStorageVersion";

        /// <summary>
        /// This is the version number used for Apr 2024- Sep 2024
        /// </summary>
        public static string apQuantXicStorageVersion_2024_09 = "v2024_09";
    }
}
