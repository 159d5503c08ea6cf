/*
 * Holds run state as public fields: received spectrum files and their completion flags, search and
 * validation node lists, score components with per-feature value caches, forward and decoy score
 * lists with cutoffs, and result accessors. Cleanup resets only part of it.
 */
using GARSANO.Peakjuggler.Quantifier;
using GARSANO.Peakjuggler.Utils.FileTypes;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.EntityDataFramework;
using System;
using System.Collections.Generic;

namespace GARSANO.Peakjuggler.Node2
{
  public class Configuration
  {
    /// <summary>
    /// Each entry pairs a string with an accessor on PjQuanResult.
    /// </summary>
    public List<Tuple<string, PropertyAccessor<PjQuanResult>>> AreaAccessors;
    public List<Tuple<string, PropertyAccessor<PjQuanResult>>> IdAccessors;
    public List<Tuple<string, PropertyAccessor<PjQuanResult>>> ConfAccessors;
    /// <summary>
    /// Holds values per score component for forward features; DecoyScoreComponentCache holds the
    /// same for decoy features.
    /// </summary>
    public Dictionary<ScoreComponent, EntityPropertyValues<PjFeature>> ForwardScoreComponentCache;
    public Dictionary<ScoreComponent, EntityPropertyValues<PjDecoyFeature>> DecoyScoreComponentCache;
    /// <summary>
    /// Clears the file, node and score-component lists, sets both received flags, Iteration and
    /// AllowCleanup to their reset values, and sets PhosphoRs to true. Score lists, cutoffs, the ID
    /// dictionary, accessors and caches keep their contents.
    /// </summary>
    public void Cleanup()
    {
      SpectrumFiles.Clear();
      AllSpectrumFilesReceived = false;
      AllAssignmentsRecieved = false;
      SearchNodes.Clear();
      SearchNodeInfos.Clear();
      ValidateNodesInfos.Clear();
      PhosphoRs = true;
      Iteration = 0;
      AllowCleanup = false;
      ScoreComponents.Clear();
    }

    public bool AllSpectrumFilesReceived = false;
    public bool AllAssignmentsRecieved = true;

    /// <summary>
    /// Readonly fixes only the reference, so Cleanup empties these lists in place.
    /// </summary>
    public readonly List<IProcessingNode> SearchNodes = new List<IProcessingNode>();
    public readonly List<ProcessingNodeInfo> SearchNodeInfos = new List<ProcessingNodeInfo>();
    public readonly List<ProcessingNodeInfo> ValidateNodesInfos = new List<ProcessingNodeInfo>();


    public bool PhosphoRs = true;
    public List<ScoreComponent> ScoreComponents = new List<ScoreComponent>();

    public int Iteration = 0;

    public List<SpectrumFile> SpectrumFiles = new List<SpectrumFile>();
    public bool AllowCleanup = false;

    public List<double> ForwardScores = new List<double>();
    public List<double> DecoyScores = new List<double>();
    public double ScoreCutoff = 0.0;

    public Dictionary<string, int> QuanResultIdDictionary =
      new Dictionary<string, int>();

    public double medCuttof;
    public double highCuttof;

    public Configuration()
    {

    }
  }
}
