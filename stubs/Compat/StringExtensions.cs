// Replacement of string.Contains(string, StringComparison), which net48 lacks.
namespace System
{
    public static class CompatStringExtensions
    {
        public static bool Contains(this string text, string value, StringComparison comparisonType)
        {
            return text.IndexOf(value, comparisonType) >= 0;
        }
    }
}
