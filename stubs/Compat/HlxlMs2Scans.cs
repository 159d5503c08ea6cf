// Replacement of the XlinkX plug-in's table type (not to be had here): Hlxl.tables.HlxlMs2Scans, used only as
// the entity type to read when an XlinkX result is quantified. Without XlinkX the store holds no such rows.
namespace Hlxl.tables
{
    public class HlxlMs2Scans
    {
    }
}
