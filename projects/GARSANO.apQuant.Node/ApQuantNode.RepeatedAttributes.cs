using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using Hlxl;
using GARSANO.apQuant.Core;
using GARSANO.apQuant.Core.Interfaces;
using GARSANO.apQuant.Core.Logging;
using GARSANO.apQuant.Core.Workflow;
using GARSANO.apQuant.Quantifier;
using GARSANO.apQuant.Utils;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Data.Constants;
using Thermo.Magellan.BL.Data.Quantitation;
using Thermo.Magellan.BL.DomainObjects;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Processing.Parameter;
using Thermo.Magellan.Processing.Workflow;
using Thermo.Magellan.Proteomics;
using Thermo.Magellan.StudyManagement;
using Thermo.Magellan.Utilities;
using GARSANO.apQuant.Utils.Xic;
using MathNet.Numerics.Statistics;
using Thermo.Magellan.BL.Processing.Interfaces;
using Settings = GARSANO.apQuant.Core.Settings;
using SpectrumFile = Thermo.Magellan.BL.DomainObjects.SpectrumFile;
using Thermo.Magellan.Processing.Workflows;
using GARSANO.apQuant.Core.Configuration;

namespace GARSANO.apQuant.Node
{
#region Node Definition

/// <summary>
/// Node for label-free quantification.
/// </summary>
[ProcessingNode("1AAF1E87-9A83-4B90-AD37-4C0F2D7DA8A6",
 Description = "label-free quantification",
 DisplayName = "GARSANO-apQuant",
 MainVersion = 1, MinorVersion = 1,
 Category = "Feature Detection & Quantification"
 )]
[ProcessingNodeAppearance(ImageSmallSource = "aq_16.png", ImageLargeSource = "aq_32.png")]
[ConnectionPointDataContract("IncomingIdentifications", "http://thermo.magellan.com/owl/DataTypes/Psms", DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/ScoredWithSiteLocalizationProbability" })]
[ConnectionPointDataContract("IncomingCrosslinkMs2Scans", "UBC.Crosslinking.Crosslinks.Ms2Scans", DataTypeAttributes = new[] { "http://thermo.magellan.com/owl/DataTypes/Validated" })]
[ConnectionPointDataContract("IncomingCSMIdentifications", "Thermo.PD.EntityDataFramework.CrosslinkSpectrumMatch")]
[ConnectionPointDataContract("IncomingSpectrumFiles", "http://thermo.magellan.com/owl/DataTypes/SpectrumFiles")]
public partial class ApQuantNode : ProcessingNode, IResultsSink<IList<SpectrumFile>>, IResultsObserver, IMessageBroker
#endregion
{
}

}
