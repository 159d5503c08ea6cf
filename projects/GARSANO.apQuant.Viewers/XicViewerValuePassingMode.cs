/*
 * Shapes a cell's text can take; Unknown when none fits.
 */
namespace GARSANO.apQuant.Quantifier.CustomValueEditors {
    internal enum XicViewerValuePassingMode
        {
         Unknown
        ,LegacySingle
        ,LegacyMulti
        ,v2024_09 }
}
