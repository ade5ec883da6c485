/*
 * Streams an mzXML or mzML file with XmlReader and turns each scan element into a TandemMS, which
 * is centroided on request and handed to a spectra writer. Extract walks the document and stores
 * referenceableParamGroup XML by id. For every element inside a scan, instrument or sourceFile
 * subtree, it calls HandleElment or HandleRawRelatedElement; these virtual hooks are empty here.
 * The constructor opens the reader, then Extract runs once and ends in Finish. If a write fails,
 * Drop runs before a ScanWriteException is thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Xml;

namespace Xtract
{
    public class XmlExtractor
    {
        #region [-メンバー変数-]

        /// <summary>
        /// Whether current extrator is opening a mzXML.
        /// </summary>
        public bool isOpen = true;

        /// <summary>
        /// Current run's basic information recording struct.
        /// </summary>
        protected RawInfo rawinfo;
        /// <summary>
        /// Set when rawinfo was loaded from the .rawInfo of an earlier run (-useOldRawinfo).
        /// </summary>
        protected bool rawinfoLoaded;

        /// <summary>
        /// Total scan number.
        /// </summary>
        protected int mscnt = 0;

        /// <summary>
        /// Tatal MS1 number.
        /// </summary>
        protected int ms1cnt = 0;

        /// <summary>
        /// Total MS2 number.
        /// </summary>
        protected int ms2cnt = 0;

        /// <summary>
        /// Path of source mzXML/mzML file.
        /// </summary>
        protected string xmlFilePath;

        /// <summary>
        /// User set parameters.
        /// </summary>
        protected Params pars = null;

        /// <summary>
        /// XmlReader with primary attendence.
        /// </summary>
        protected XmlReader rootXmlReader = null;

        /// <summary>
        /// XmlReader with secondary attendence.
        /// </summary>
        protected XmlReader xmlReader = null;

        /// <summary>
        /// Spectra writer.
        /// </summary>
        protected SpectraWriter writer = null;
        /// <summary>
        /// Each Extract call creates only one of the three writers, chosen from pars flags. The
        /// other two stay null, which is why every shutdown path null-checks them.
        /// </summary>
        protected SpectraWriterDIA writer4DIA = null;
        protected SpectraWriterMSB writer4MSB = null;

        /// <summary>
        /// Last MS (MS1) scan number
        /// </summary>
        protected int lastMSNo = -1;

        /// <summary>
        /// Instruments information recorded.
        /// </summary>
        protected Dictionary<string, InstrumentType> instruments;

        #region 
        //スキャン
        protected string elementScanTag = "scan";

        //インストゥルメント
        protected string elementInstrumentTag = "msInstrument";
        #endregion

        #region 
        /// <summary>
        /// When an id repeats, the later group's XML replaces the earlier one.
        /// </summary>
        protected Dictionary<string, string> paramGroupXmls = new Dictionary<string, string>();
        #endregion

        #endregion

        /// <summary>
        /// Initialize a XmlExtractor for the source mzXML.
        /// </summary>
        /// <param name="pars">User set parameters.</param>
        /// <param name="xmlFilePath">Path of source mzXML/mzML file.</param>
        public XmlExtractor(Params pars, string xmlFilePath)
        {
            this.pars = pars;
            this.xmlFilePath = xmlFilePath;

            XmlReaderSettings settings = new XmlReaderSettings();
            // Whitespace and comments are skipped, so the hooks see only content nodes. With no
            // resolver and DTD processing prohibited, external entities are not fetched, and a
            // document carrying a DTD fails with an XmlException when read.
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;
            settings.XmlResolver = null;
            settings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;

            rootXmlReader = XmlReader.Create(this.xmlFilePath, settings);
        }

        /// <summary>
        /// Terminate the XmlExtractor directly while an Exception is thrown.
        /// Dirty job being done.
        /// </summary>
        public void Drop()
        {
            // This is the failure path: both readers are disposed and whichever writer exists is
            // dropped, with no .rawInfo file written.
            isOpen = false;
            if (xmlReader != null)
                xmlReader.Dispose();
            rootXmlReader.Dispose();
            if (writer != null)
                writer.Drop();
            if (writer4DIA != null)
                writer4DIA.Drop();
            if (writer4MSB != null)
                writer4MSB.Drop();
        }

        /// <summary>
        /// Terminate the XmlExtractor directly.
        /// </summary>
        public void Close()
        {
            // This ends the extraction like Finish does, but without writing the .rawInfo file or
            // logging.
            isOpen = false;
            if (xmlReader != null)
                xmlReader.Close();
            rootXmlReader.Close();
            if (writer != null)
                writer.Close();
            if (writer4DIA != null)
                writer4DIA.Drop();
            if (writer4MSB != null)
                writer4MSB.Drop();
        }

        /// <summary>
        /// 一段落終了。
        /// </summary>
        public void Finish()
        {
            // The run info goes to the input path plus .rawInfo, the same file Extract reloads
            // when useOldRawinfoFlag is set. It is written before the readers close and the
            // writers finish.
            rawinfo.DumpToFile(xmlFilePath + ".rawInfo");
            
            isOpen = false;
            if (xmlReader != null)
                xmlReader.Close();
            rootXmlReader.Close();
            if (writer != null)
                writer.Finish();
            if (writer4DIA != null)
                writer4DIA.Finish();
            if (writer4MSB != null)
                writer4MSB.Finish();
            Utils.MyInfo("Extracted " + xmlFilePath);
        }

        /// <summary>
        /// アクセスされた、ファイル読み取り中のスキャンエレメント処理。
        /// </summary>
        /// <param name="spec"></param>
        [HandleProcessCorruptedStateExceptions]
        public virtual void HandleElment(TandemMS spec)
        {

        }

        /// <summary>
        /// アクセスされた, ファイル読み取り中の非スキャンエレメント処理。
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public virtual void HandleRawRelatedElement()
        {

        }

        /// <summary>
        /// Call Extract only once per instance: it consumes the root reader, and the Finish at its
        /// end closes the readers and writers.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        /// <summary>
        /// メソッド提供者のためのメインメソッド
        /// </summary>
        public void Extract()
        {
            if (pars.diaFlag==true)
            {
                Utils.MyInfo("We only support using xtract_xml to process mzxml data generated by TripleTOF 5600 or 6600 so far. If you have special needs, please contact support@labsoft.example.");
            }
            //xmlファイルパスが空とかにならないように。
            if (!File.Exists(xmlFilePath))
                throw new FileNotFoundException(@"XML file doesn't exist.", xmlFilePath);
            
            //各種初期化
            rawinfoLoaded = pars.useOldRawinfoFlag && File.Exists(xmlFilePath + ".rawInfo");
            // A previous run's info is reused only when the flag is set and the .rawInfo file
            // exists. isDIA is then overwritten from the current parameters in either case.
            rawinfo = rawinfoLoaded ? RawInfo.LoadFromFile(xmlFilePath + ".rawInfo") : new RawInfo();
            rawinfo.isDIA = pars.diaFlag;

            // DIA takes precedence over MSB; the plain writer is used only when neither flag is
            // set.
            if (pars.diaFlag)
                writer4DIA = new SpectraWriterDIA(xmlFilePath, pars, rawinfo);
            else if( pars.msbFlag)
                writer4MSB = new SpectraWriterMSB(xmlFilePath, pars,rawinfo);
            else
                writer = new SpectraWriter(xmlFilePath, pars, rawinfo);

            instruments = new Dictionary<string, InstrumentType>();

            Utils.MyInfo("Begin to extract " + xmlFilePath);

            // This variable lives outside the loop so it still holds the last scan afterwards.
            // With no scans at all, it is this empty instance.
            TandemMS spectrum = new TandemMS();
            // Despite its name, this buffer holds every spectrum read in DIA mode, MS1 and MS2
            // alike, until a cycle boundary or the end of the file.
            List<TandemMS> ms1List = new List<TandemMS>();
            //xmlリーダーの展開
            bool atNextNode = false;
            // ReadOuterXml below leaves the reader on the node after the group. atNextNode makes
            // the next pass examine that node instead of calling Read and skipping it.
            while (atNextNode || rootXmlReader.Read())
            {
                atNextNode = false;
                //アクセスされた現在のノードがエレメントなら
                if (rootXmlReader.NodeType == XmlNodeType.Element)
                {
                    //当該けつエレメントが"referenceableParamGroup"ならば
                    if (rootXmlReader.Name == "referenceableParamGroup")
                    {
                        String id = rootXmlReader.GetAttribute("id");
                        paramGroupXmls[id] = rootXmlReader.ReadOuterXml();
                        atNextNode = true;
                    }
                    //もし、当該エレメントがスキャンならば
                    else if (rootXmlReader.Name == elementScanTag)
                    {
                        //提供されたxmlReaderポインタは現在のノードに位置付けられている。
                        //しかしながら、もし現在のノードがExtractorならば
                        //返り値はextractorノードの下位レベルにいるノードを読み出すであろう新規な
                        //extractorのインスタンスとなる。
                        //起点となるextractorのインスタンスはサブツリーが読み出されているときに、
                        //extractorのエンドタグが読み出されたときに終了する(closed)。
                        xmlReader = rootXmlReader.ReadSubtree();

                        //新スペクトラムを初期化
                        spectrum = new TandemMS();

                        //スキャンを読み出し
                        while (xmlReader.Read())
                        {
                            //アクセスノード値がエレメントならば、子処理
                            if (xmlReader.NodeType == XmlNodeType.Element)
                            {
                                // The hook runs with xmlReader positioned on each element of the
                                // scan subtree in document order, and every call adds to the same
                                // spectrum.
                                HandleElment(spectrum);
                            } //end if
                        } //end while 

                        //スペクトルのセントロイド化。
                        if (pars.cent && !spectrum.is_centroid)
                        {
                            // Centroiding replaces the spectrum's lists in place before any writer
                            // sees them. Spectra already flagged as centroided are kept as read.
                            CentroidedMethods.MaxQuantCentroided(spectrum);
                        }

                        //スキャンの出力
                        try
                        {
                            if (pars.diaFlag)
                            {
                                // Deisotoping applies only to MS2 in DIA mode. It returns a new
                                // spectrum that replaces the one read, so the buffer and the
                                // counters below use the replacement.
                                if (pars.deisotopeFlag && spectrum.spectrumType == SpectrumType.MS2)
                                    spectrum = MSUtils.DeIsotope(spectrum);
                                ms1List.Add(spectrum);                                
                            }
                            //ms1-ms2
                            else if(pars.msbFlag)
                            {
                                writer4MSB.Write(spectrum);
                            }
                            else
                                writer.Write(spectrum);
                        }
                        catch (Exception ex)
                        {
                            // Any writer failure drops the readers and writers and is rethrown
                            // with the scan number. Extract then ends without Finish, so no
                            // .rawInfo is written.
                            Drop();
                            throw new ScanWriteException(spectrum.scanNo, ex);
                        } //end try

                        //MSレベルのカウンタのインクリメント。
                        switch (spectrum.spectrumType)
                        {
                            case SpectrumType.MS1:
                                // Spectrum types other than MS1 and MS2 are counted only in mscnt.
                                lastMSNo = spectrum.scanNo;
                                ms1cnt++;
                                break;
                            case SpectrumType.MS2:
                                ms2cnt++;

                                // An MS2 in window 0 of any cycle after the first flushes the
                                // buffer. This scan was already added above, so it is written too.
                                // For example, with scans MS1, w0, w1, MS1, w0, the flush at the
                                // second w0 writes all five and the buffer restarts empty.
                                if(pars.diaFlag && spectrum.windowID == 0 && spectrum.cycle > 1)
                                {
                                    foreach(var m1 in ms1List)
                                    {
                                        try
                                        {
                                            writer4DIA.Write(m1);
                                        }
                                        catch(Exception ex)
                                        {
                                            Drop();
                                            throw new ScanWriteException(m1.scanNo, ex);
                                        }
                                    }
                                    ms1List.Clear();
                                }
                                
                                break;
                        } //end switch                     

                        //extractorの総量をインクリメント
                        mscnt++;

                        //進捗の出力
                        if (mscnt % 1000 == 0)
                        {
                            Utils.MyInfo(string.Format("Reading Scans, Scan Num = {0}", mscnt));
                        }
                    }
                    //もし、当該エレメントがインストゥルメントかソースファイルならば
                    else if ((rootXmlReader.Name == elementInstrumentTag) || (rootXmlReader.Name == @"sourceFile"))
                    {
                        // Instrument and sourceFile subtrees are read the same way, with the hook
                        // called for each element and no spectrum involved.
                        xmlReader = rootXmlReader.ReadSubtree();
                        while (xmlReader.Read())
                        {
                            //アクセスされたノードの核がエレメントならば
                            if (xmlReader.NodeType == XmlNodeType.Element)
                            {
                                HandleRawRelatedElement();
                            } //end if
                        } //end while
                    } //end if
                } //end if
            } //end while


            // Spectra read after the last cycle boundary are still buffered and are written here.
            if (pars.diaFlag)
            {
                foreach (var m1 in ms1List)
                {
                    try
                    {
                        writer4DIA.Write(m1);
                    }
                    catch (Exception ex)
                    {
                        Drop();
                        throw new ScanWriteException(m1.scanNo, ex);
                    }
                }
                ms1List.Clear();
            }
            //最終スキャンのRetentionTimeをrawInfoに記録。
            Utils.MyInfo(string.Format("Reading MS1:{0}, MS2:{1}, total:{2}", ms1cnt, ms2cnt, mscnt));
            // Duration is the retention time of the last scan read. It must be set before Finish,
            // because Finish writes rawinfo to disk.
            rawinfo.duration = spectrum.retentionTime;
            Finish();
        }
    }
}
