/*
 * Reads mzML spectra into TandemMS objects as an XmlExtractor subclass. Its two overrides inspect
 * the current node of the inherited xmlReader and fill either run-level info (vendor and
 * instrument name) or the spectrum being built. For each spectrum it maps cvParam names to fields
 * and decodes base64 peak arrays, inflating zlib-compressed ones. In DIA mode it parses period,
 * cycle and experiment from the spectrum id. Isolation windows are registered per experiment
 * during the first cycle of each period, then reused by later cycles through
 * scanNoWithinACycle2WinID, curCycle and experiment, which persist across calls, so spectra must
 * be handled in file order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Xml;
using Ionic.Zlib;
namespace Xtract
{
    public class MZMLExtractor : XmlExtractor
    {
        /// <summary>
        /// Maps the experiment number from the spectrum id to the window index assigned in the
        /// defining cycle of the current period. It is replaced whenever a new period starts.
        /// </summary>
        Dictionary<int, int> scanNoWithinACycle2WinID = new Dictionary<int, int>();

        /// <summary>
        /// Set from the source-file cvParam and used as the prefix of instrument names taken from
        /// referenced param groups. It therefore only takes effect if seen before
        /// instrumentConfiguration.
        /// </summary>
        public string vendorName = "";
        /// <summary>
        /// Experiment number of the latest parsed spectrum id, kept between calls so the
        /// isolationWindow branch can use it. It stays -1 until one is parsed.
        /// </summary>
        int experiment = -1;
        /// <summary>
        /// Cycle in which the current period started. Spectra from that cycle define windows;
        /// spectra from other cycles look them up.
        /// </summary>
        int curCycle = 1;
        public MZMLExtractor(Params pars, string mzxmlFilePath)
            : base(pars, mzxmlFilePath)
        {
            // The base reader is given mzML's element names for a spectrum and an instrument
            // configuration.
            elementScanTag = "spectrum";
            elementInstrumentTag = "instrumentConfiguration";
        }

        [HandleProcessCorruptedStateExceptions]
        public override void HandleRawRelatedElement()
        {
            if (xmlReader.Name == "instrumentConfiguration")
            {
                // The whole configuration subtree is read. baseDepth lets direct child cvParams be
                // told apart from nested ones.
                int baseDepth = xmlReader.Depth;
                XmlReader instRef = xmlReader.ReadSubtree();
                while (instRef.Read())
                {
                    if (instRef.NodeType != XmlNodeType.Element)
                        continue;
                    if (instRef.Name == "referenceableParamGroupRef")
                    {
                        // The ref attribute keys paramGroupXmls, the stored XML of a referenced
                        // param group. Each value-less cvParam in it sets the vendor-prefixed
                        // name, and the last one wins.
                        XmlReader curParamGroup = XmlReader.Create(new StringReader(paramGroupXmls[instRef.GetAttribute("ref")]));
                        while (curParamGroup.Read())
                        {
                            if (curParamGroup.NodeType == XmlNodeType.Element && curParamGroup.Name == "cvParam" && curParamGroup.GetAttribute("value") == "")
                            {
                                rawinfo.instrumentName = vendorName + "_" + curParamGroup.GetAttribute("name");
                            }
                        }
                    }
                    else if (instRef.Name == "cvParam")
                    {
                        // Only value-less cvParams directly under instrumentConfiguration count.
                        // This overwrites any name set from a param group earlier in the same
                        // subtree.
                        if (instRef.Depth == baseDepth + 1 && instRef.GetAttribute("value") == "")
                        {
                            //deal with <cvParam cvRef="MS" accession="MS:1000532" name="Q Exactive Hybrid Quadrupole-Orbitrap" value=""/> & MaXis
                            rawinfo.instrumentName = instRef.GetAttribute("name");
                        }
                    }
                    else if (instRef.Name == "source" || instRef.Name == "analyzer" || instRef.Name == "detector")
                    {
                        // Each component subtree is consumed. For an analyzer, its nodes are read
                        // through without taking any value.
                        string partname = instRef.Name;
                        XmlReader partRef = instRef.ReadSubtree();
                        if (partname == "analyzer")
                        {
                            while (partRef.Read())
                            {
                            }
                        }
                    }
                }
            }
            else if (xmlReader.Name == "cvParam")
            {
                // The vendor is picked by the first matching substring of the upper-cased name,
                // tested in this order. A cvParam matching none leaves vendorName unchanged.
                if (xmlReader.GetAttribute("name").ToUpper().Contains("ABI WIFF"))
                {
                    vendorName = "ABI";
                }
                else if (xmlReader.GetAttribute("name").ToUpper().Contains("THERMO RAW"))
                {
                    vendorName = "Thermo";
                }
                else if (xmlReader.GetAttribute("name").ToUpper().Contains("WATERS"))
                {
                    vendorName = "Waters";
                }
                else if (xmlReader.GetAttribute("name").ToUpper().Contains("SCIEX"))
                {
                    vendorName = "SCIEX";
                }
            }
        }

        [HandleProcessCorruptedStateExceptions]
        public override void HandleElment(TandemMS spec)
        {
            if (xmlReader.Name == "spectrum")
            {
                // The mzML index is zero-based while scanNo is one-based, so index 0 gives scan 1.
                spec.scanNo = Convert.ToInt32(xmlReader.GetAttribute("index")) + 1;
                if (pars.diaFlag)
                {
                    // In DIA mode the id is a space-separated list of key=value tokens. Every
                    // token must contain '=', since otherwise Substring gets a length of -1 and
                    // throws. Example: "period=1 cycle=3 experiment=2" gives expID 0, cycle 3 and
                    // experiment 2. Unknown keys are ignored.
                    string[] ids = xmlReader.GetAttribute("id").Split(' ');
                    foreach (var id in ids)
                    {
                        string key = id.Substring(0, id.IndexOf('=')).Trim();
                        string value = id.Substring(id.IndexOf('=') + 1).Trim();
                        switch (key)
                        {
                            case "period":
                                // The period is stored zero-based so it can index
                                // rawinfo.expInfos.
                                spec.expID = Convert.ToInt32(value) - 1;
                                break;
                            case "cycle":
                                spec.cycle = Convert.ToInt32(value);
                                break;
                            case "experiment":
                                experiment = Convert.ToInt32(value);
                                // Experiment numbers other than 1 are logged together with the
                                // full id.
                                if (experiment != 1)
                                {
                                    Utils.MyInfo(xmlReader.GetAttribute("id") + "_" + id + "_" + Convert.ToString(value));
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            else if (xmlReader.Name == "cvParam")
            {
                if (xmlReader.GetAttribute("name") == "ms level")
                {
                    if (xmlReader.GetAttribute("value") == "1")
                    {
                        spec.spectrumType = SpectrumType.MS1;
                    }
                    else if (xmlReader.GetAttribute("value") == "2")
                    {
                        spec.spectrumType = SpectrumType.MS2;
                        // MS2 spectra take lastMSNo as their precursor scan. HCD and FTMS are
                        // defaults only when nothing has set them yet, and a later filter string
                        // still replaces them.
                        spec.precursorScan = lastMSNo;
                        if (spec.activationType == ActivationType.NONE)
                        {
                            spec.activationType = ActivationType.HCD;
                        }
                        if (spec.instrumentType == InstrumentType.NONE)
                        {
                            spec.instrumentType = InstrumentType.FTMS;
                        }
                    }
                    else if (xmlReader.GetAttribute("value") == "3")
                    {
                        spec.spectrumType = SpectrumType.MS3;
                    }
                    else
                    {
                        // Levels beyond 3 abort extraction with InvalidXmlElementException.
                        throw new InvalidXmlElementException("ms level",
                            string.Format("do not support {0} yet.", xmlReader.GetAttribute("value")), xmlFilePath);
                    }
                }
                else if (xmlReader.GetAttribute("name") == "negative scan")
                {
                    spec.polarity = false;
                }
                else if (xmlReader.GetAttribute("name") == "centroid spectrum")
                {
                    spec.is_centroid = true;
                }
                else if (xmlReader.GetAttribute("name") == "scan start time")
                {
                    // The value is multiplied by 60 without reading its unit attribute, turning
                    // minutes into seconds.
                    spec.retentionTime = Convert.ToDouble(xmlReader.GetAttribute("value")) * 60;
                }
                else if (xmlReader.GetAttribute("name") == "filter string")
                {
                    spec.extraInfo = xmlReader.GetAttribute("value");
                    // Any filter not starting with ITMS is classed as FTMS.
                    if (spec.extraInfo.StartsWith("ITMS"))
                    {
                        spec.instrumentType = InstrumentType.ITMS;
                    }
                    else
                    {
                        spec.instrumentType = InstrumentType.FTMS;
                    }
                    // Activation is read from the filter only if ms level was already seen for
                    // this spectrum. Combined ETD+CID and ETD+HCD are checked before the single
                    // keywords, so a filter naming both ETD and HCD becomes ETHCD, not ETD.
                    if (spec.spectrumType == SpectrumType.MS2 || spec.spectrumType == SpectrumType.MS3)
                    {
                        string extraInfoUpper = spec.extraInfo.ToUpper();
                        if (extraInfoUpper.IndexOf("ETD") != -1 && extraInfoUpper.IndexOf("CID") != -1)
                        {
                            spec.activationType = ActivationType.ETCID;
                        }
                        else if (extraInfoUpper.IndexOf("ETD") != -1 && extraInfoUpper.IndexOf("HCD") != -1)
                        {
                            spec.activationType = ActivationType.ETHCD;
                        }
                        else if (extraInfoUpper.IndexOf("ETD") != -1)
                        {
                            spec.activationType = ActivationType.ETD;
                        }
                        else if (extraInfoUpper.IndexOf("HCD") != -1)
                        {
                            spec.activationType = ActivationType.HCD;
                        }
                        else if (extraInfoUpper.IndexOf("CID") != -1)
                        {
                            spec.activationType = ActivationType.CID;
                        }
                    }
                }
                else if (xmlReader.GetAttribute("name") == "ion injection time")
                {
                    spec.ionInjectionTime = Convert.ToDouble(xmlReader.GetAttribute("value"));
                }
                else if (xmlReader.GetAttribute("name") == "selected ion m/z")
                {
                    // Selected ion m/z only fills an unset, near-zero value. The Thermo trailer
                    // monoisotopic m/z below always overwrites, so the trailer value wins
                    // whichever comes first.
                    if (spec.monoIsotopicMz < 0.000001)
                    {
                        spec.monoIsotopicMz = Convert.ToDouble(xmlReader.GetAttribute("value"));
                    }
                }
                else if (xmlReader.GetAttribute("name") == "charge state")
                {
                    // One charge state sets both the lower and the upper charge.
                    spec.upperCharge = spec.lowerCharge = Convert.ToInt32(xmlReader.GetAttribute("value"));
                }
                else if (xmlReader.GetAttribute("name") == "collision energy")
                {
                    spec.nce = Convert.ToDouble(xmlReader.GetAttribute("value"));
                }
            }
            else if (xmlReader.Name == "userParam" && xmlReader.GetAttribute("name") == "[Thermo Trailer Extra]Monoisotopic M/Z:")
            {
                spec.monoIsotopicMz = Convert.ToDouble(xmlReader.GetAttribute("value"));
            }
            else if (xmlReader.Name == "binaryDataArray")
            {
                // The array's cvParams are gathered into precision, compression and array type
                // before its binary child is decoded, so they must precede binary in the file.
                XmlReader binaryDataArrayReader = xmlReader.ReadSubtree();
                string precision = "";
                string compressionType = "";
                string arrayType = "";
                while (binaryDataArrayReader.Read())
                {
                    if (binaryDataArrayReader.NodeType != XmlNodeType.Element)
                        continue;
                    if (binaryDataArrayReader.Name == "cvParam")
                    {
                        if (binaryDataArrayReader.GetAttribute("name") == "64-bit float")
                        {
                            precision = binaryDataArrayReader.GetAttribute("name");
                        }
                        else if (binaryDataArrayReader.GetAttribute("name") == "32-bit float")
                        {
                            precision = binaryDataArrayReader.GetAttribute("name");
                        }
                        else if (binaryDataArrayReader.GetAttribute("name") == "zlib compression")
                        {
                            compressionType = binaryDataArrayReader.GetAttribute("name");
                        }
                        else if (binaryDataArrayReader.GetAttribute("name") == "no compression")
                        {
                            // Explicit no-compression resets the type so the decoded bytes are
                            // used as they are.
                            compressionType = "";
                        }
                        else if (binaryDataArrayReader.GetAttribute("name") == "m/z array")
                        {
                            arrayType = binaryDataArrayReader.GetAttribute("name");
                        }
                        else if (binaryDataArrayReader.GetAttribute("name") == "intensity array")
                        {
                            arrayType = binaryDataArrayReader.GetAttribute("name");
                        }
                        else
                        {
                            // Any other cvParam in the array is only logged.
                            Utils.MyInfo(binaryDataArrayReader.GetAttribute("name"));
                        }
                    }
                    else if (binaryDataArrayReader.Name == "binary")
                    {
                        // The content is base64-decoded, then inflated when zlib was declared. Any
                        // other non-empty compression is rejected.
                        byte[] buffArr = Convert.FromBase64String(binaryDataArrayReader.ReadElementContentAsString());
                        if (compressionType == "zlib compression")
                        {
                            buffArr = ZlibStream.UncompressBuffer(buffArr);
                        }
                        else if (compressionType.Trim().Length != 0)
                        {
                            throw new InvalidXmlElementException("compressionType", string.Format("do not support {0} yet.", compressionType), xmlFilePath);
                        }
                        double[] tempArr;
                        if (precision == "64-bit float")
                        {
                            // For 64-bit data, 8 bytes per value are copied straight into doubles
                            // in the machine's byte order; 80 bytes give 10 values.
                            tempArr = new double[buffArr.Length / 8];
                            Buffer.BlockCopy(buffArr, 0, tempArr, 0, buffArr.Length);
                        }
                        else if (precision == "32-bit float")
                        {
                            // For 32-bit data, whole 4-byte values are copied into floats and then
                            // widened to double.
                            float[] floatArr = new float[buffArr.Length / 4];
                            Buffer.BlockCopy(buffArr, 0, floatArr, 0, floatArr.Length * 4);
                            tempArr = Array.ConvertAll(floatArr, x => (double)x);
                        }
                        else
                        {
                            throw new InvalidXmlElementException("precision", string.Format("do not support {0} yet.", precision), xmlFilePath);
                        }
                        // The decoded array replaces spec.masses or spec.intensities. An array of
                        // any other type aborts extraction.
                        if (arrayType == "m/z array")
                        {
                            spec.masses = new List<double>(tempArr);
                        }
                        else if (arrayType == "intensity array")
                        {
                            spec.intensities = new List<double>(tempArr);
                        }
                        else
                        {
                            throw new InvalidXmlElementException("binary", string.Format("do not support {0} yet.", arrayType), xmlFilePath);
                        }
                    }
                }
            }
            else if (xmlReader.Name == "isolationWindow")
            {
                XmlReader isoReader = xmlReader.ReadSubtree();
                // The offsets start at -1 and keep that value if no matching value is read.
                double upperOffset = -1;
                double lowerOffset = -1;
                while (isoReader.Read())
                {
                    if (isoReader.NodeType == XmlNodeType.Element && isoReader.Name == "cvParam")
                    {
                        if (xmlReader.GetAttribute("name") == "isolation window target m/z")
                        {
                            spec.activationCenter = Convert.ToDouble(xmlReader.GetAttribute("value"));
                        }
                        else if (xmlReader.GetAttribute("name") == "isolation window lower offset")
                        {
                            lowerOffset = Convert.ToDouble(xmlReader.GetAttribute("value"));
                        }
                        else if (xmlReader.GetAttribute("name") == "isolation window upper offset")
                        {
                            upperOffset = Convert.ToDouble(xmlReader.GetAttribute("value"));
                        }
                    }
                }
                // Window bookkeeping applies only to MS2 spectra in DIA mode, so spectrumType must
                // already be set by the ms level cvParam.
                if (pars.diaFlag && spec.spectrumType == SpectrumType.MS2)   //deal with window refresh,scanNo refresh,cycle refresh //dda and dia can't be together.
                {
                    if (rawinfoLoaded && rawinfo.FindExpId(spec) != -1)   //the loaded rawInfo already holds the experiment and its windows
                    {
                        // With preloaded raw info, the stored experiment and its windows are
                        // reused and nothing new is recorded.
                        writer4DIA.currentRawExpInfo = rawinfo.expInfos[spec.expID];
                        spec.windowID = rawinfo.FindWindowId(spec, spec.expID);
                        return;
                    }
                    if (rawinfo.ExpNum <= spec.expID) //period refresh
                    {
                        // A new period appends exactly one RawExpInfo, so periods must appear as
                        // 0, 1, 2 in order. The window map is cleared and this spectrum's cycle
                        // becomes the defining cycle.
                        RawExpInfo tmpRawExpInfo = new RawExpInfo();
                        rawinfo.expInfos.Add(tmpRawExpInfo);
                        writer4DIA.currentRawExpInfo = tmpRawExpInfo;
                        scanNoWithinACycle2WinID = new Dictionary<int, int>();     //fresh scanNo
                        curCycle = spec.cycle;																			   //fresh cycle
                    }
                    if (curCycle == spec.cycle)    //cycle not refresh
                    {
                        IsolationWindowInfo curWindowInfo = new IsolationWindowInfo();
                        // width is the mean of the two offsets, and center shifts the target by
                        // half their difference. A target of 500 with lower offset 10 and upper
                        // offset 14 gives width 12 and center 502.
                        curWindowInfo.width = (upperOffset + lowerOffset) / 2;
                        curWindowInfo.center = spec.activationCenter + (upperOffset - lowerOffset) / 2;
                        // Window IDs follow order of first appearance within the period and are
                        // remembered by experiment number.
                        spec.windowID = rawinfo.expInfos[spec.expID].isolationWindowInfos.Count;
                        scanNoWithinACycle2WinID[experiment] = spec.windowID;
                        rawinfo.expInfos[spec.expID].isolationWindowInfos.Add(curWindowInfo);
                    }
                    else   //refresh fail
                    {
                        // Later cycles reuse the ID from the defining cycle, and an experiment
                        // number not seen then throws KeyNotFoundException. Example: experiments 1
                        // to 3 in the defining cycle get windows 0 to 2, so experiment 2 in any
                        // later cycle gets 1.
                        spec.windowID = scanNoWithinACycle2WinID[experiment];
                    }
                }
            }
        }
    }
}
