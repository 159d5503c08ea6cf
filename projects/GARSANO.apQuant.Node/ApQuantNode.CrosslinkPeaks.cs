/*
 * Turns crosslink search results into Peak objects for quantification, one Peak per result item,
 * kept in input order. Each item is matched to its configured spectrum file by file name, and the
 * modifications of both linked peptides are attached to the same Peak, followed by any PhosphoRS
 * sites when that option is enabled.
 */
using Hlxl;
using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Utils;
using GARSANO.apQuant.Utils.FileTypes;
using MathNet.Numerics.Statistics;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.Processing.Workflows;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.Utilities;


namespace GARSANO.apQuant.Node
{
    public partial class ApQuantNode : ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker
    {
        private List<Peak> MakePeaksXlinkx(IEnumerable<dynamic> items, IEnumerable<string> modifications, PropertyAccessor ptmrsAccessor)
        {
            List<Peak> peaks = new List<Peak>();
            object compVoltageObj = null;
            foreach (var item in items)
            {
                // Only the file name is compared, not the directory, and Single throws if no
                // configured file or more than one matches.
                int scanFile = _currConfig.SpectrumFiles.Single(x => Path.GetFileName(x.FullPhysicalFileName) == item.SpectrumFilePath).SpectrumFileID;
                // A missing CompVoltageV value yields 0.0; the cast expects a boxed double.
                double compVoltage = item.TryGetValue("CompVoltageV", out compVoltageObj) ? (double)compVoltageObj : 0.0;
                Peak psm = new Peak(
                    item.RetentionTime,
                    item.PrecursorChargeState,
                    item.PrecursorMz,
                    item.Sequences,
                    scanFile,
                    item.TotalIntensity,
                    0,
                    item.ScanNumber,
                    String.Empty,
                    item.Score,
                    item.ID,
                    "MS/MS",
                    item.TheoreticalMass,
                    compVoltage
                );
                psm.Isotope = Static.Isotope.M; // MS/MS are always monoisotopic
                string phosphoRsSites = String.Empty;
                // The PhosphoRS accessor is read only when that option is on; otherwise the empty
                // string is kept.
                if (_currConfig.PhosphoRs)
                {
                    phosphoRsSites = ptmrsAccessor.GetValue(item).ToString();
                }
                // Both chains add to the same Peak, A first and then B, each only when it has
                // entries.
                if (item.ModificationsA.Length > 0)
                {

                    psm.AddMascotModifications(item.ModificationsA, _currConfig.PhosphoRs, modifications);
                }
                if (item.ModificationsB.Length > 0)
                {
                    psm.AddMascotModifications(item.ModificationsB, _currConfig.PhosphoRs, modifications);
                }
                // When PhosphoRS is off, the empty string still reaches AddPhosphoRsModifications.
                if (phosphoRsSites != null)
                {
                    psm.AddPhosphoRsModifications(phosphoRsSites);
                }
                peaks.Add(psm);
            }
            return peaks;
        }
    }
}
