/*
 * Decides how a cell's text should be passed to an XIC viewer, and which report's entity data
 * service to use. ParseForXicDisplay takes the report GUID from the start of the text and looks up
 * that report's service in the caller's dictionary. It then picks a mode: the report's stored XIC
 * storage version decides first, then the legacy multi pattern and then the legacy single pattern
 * are tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Text.RegularExpressions;

using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.apQuant.Quantifier.CustomValueEditors {
    internal static class XicViewerHelper {
        /// <summary>
        /// Anchored at the start, it captures a leading 8-4-4-4-12 block of letters and digits, so
        /// a GUID later in the text is ignored.
        /// </summary>
        static private readonly Regex GuidReferenceRegex = 
            new Regex("(?<guid_string>^[0-9a-zA-Z]{8}-[0-9a-zA-Z]{4}-[0-9a-zA-Z]{4}-[0-9a-zA-Z]{4}-[0-9a-zA-Z]{12})", RegexOptions.Compiled);

        // Only these are valid formats, except 2024_09 one of course
        static private readonly Regex LegacySingleRegex = new Regex("[0-9a-zA-Z]{8}-[0-9a-zA-Z]{4}-[0-9a-zA-Z]{4}-[0-9a-zA-Z]{4}-[0-9a-zA-Z]{12}\\|([0-9a-zA-Z.-]+\\n){3}(.+\\n.+)", RegexOptions.Compiled);
        static private readonly Regex LegacyMultiRegex = new Regex("[0-9a-zA-Z]{8}-[0-9a-zA-Z]{4}-[0-9a-zA-Z]{4}-[0-9a-zA-Z]{4}-[0-9a-zA-Z]{12}\\|(-?[0-9]+);(-?[0-9]+)", RegexOptions.Compiled);

        const int ExpectedGuidStringLength = 36;

        public static (XicViewerValuePassingMode, IEntityDataService) ParseForXicDisplay(Dictionary<string, IEntityDataService> availableEdsDict, object cellContents) {
            // This checks for the exact runtime type, so a null cellContents throws here rather
            // than giving Unknown.
            if(cellContents.GetType() != typeof(string)) {
                return (XicViewerValuePassingMode.Unknown, null);
            }

            string cellText = cellContents as string;
            IEntityDataService eds = GetAppropriateEds(availableEdsDict, cellText);
            if(eds is null)
                return (XicViewerValuePassingMode.Unknown, null);

            // The stored version wins over the text's shape, so every cell from a 2024_09 report
            // gets that mode.
            if(IsLike_v2024_09(eds))
                return (XicViewerValuePassingMode.v2024_09, eds);

            // Multi is tried before single; text such as "guid|12;345" has no newlines, so it
            // matches only the multi pattern.
            if(IsLikeLegacyMulti(cellText))
                return (XicViewerValuePassingMode.LegacyMulti, eds);

            if(IsLikeLegacySingle(cellText))
                return (XicViewerValuePassingMode.LegacySingle, eds);

            return (XicViewerValuePassingMode.Unknown, eds);

            
        }

        private static IEntityDataService GetAppropriateEds(Dictionary<string, IEntityDataService> availableEdsDict, string cellText) {
            string guid = GetReportGuidFromCell(cellText);
            // No match gives an empty string, so text without a leading GUID falls through to
            // Unknown rather than an error.
            if(guid.Length != ExpectedGuidStringLength)
                return null;

            // A well-formed GUID with no matching service is treated as an error, not as Unknown,
            // and the exception reaches ParseForXicDisplay's caller.
            if(!availableEdsDict.TryGetValue(guid, out IEntityDataService eds))
                throw new Exception("Entry claims to belong to report id " + guid + ", but no entity service for this id can be found. It should be there if the file is open.");

            return eds;
        }

        private static string GetReportGuidFromCell(string cellText) {
            return GuidReferenceRegex.Match(cellText).Groups["guid_string"].Value;
        }

        private static bool IsLikeLegacySingle(string passedContents) =>
            LegacySingleRegex.IsMatch(passedContents);

        private static bool IsLikeLegacyMulti(string passedContents) =>
            LegacyMultiRegex.IsMatch(passedContents);

        private static bool IsLike_v2024_09(IEntityDataService eds) {
            // Every key-value entity of the report is read on each call; a missing version key
            // leaves versionValue null, so the result is false.
            var versionValue = eds.CreateEntityItemReader().ReadAll<KeyValueEntity>()
                .FirstOrDefault(x => x.Key == GlobalConfig.apQuantXicStorageVersionKey);
            return versionValue?.StringValue == GlobalConfig.apQuantXicStorageVersion_2024_09;
        }

    }
}
