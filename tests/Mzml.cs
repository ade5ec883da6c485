/*
 * Builds a small mzML document in a StringBuilder and writes it to disk, with one spectrum element
 * for each list entry in list order. Spectrum is a plain bag of fields that Write reads. For each
 * spectrum, Write emits its cvParams, a precursor block when the level is above 1, and two binary
 * arrays made by Binary. Binary packs the values at the spectrum's precision, optionally
 * zlib-compresses them and base64-encodes the bytes. It names both choices in cvParams, so a
 * reader knows how to decode the text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ionic.Zlib;

namespace Tests
{
    // Writes small mzML files for the Xtract tests.
    public class Spectrum
    {
        /// <summary>
        /// Defaults to 1, so a spectrum that never sets a level is written as MS1 and gets no
        /// precursor block.
        /// </summary>
        public int Level = 1;
        public double RtMinutes;
        public string Id;
        public double[] Mz, Intensity;
        /// <summary>
        /// A Target above zero becomes the isolation-window target m/z. Otherwise Precursor fills
        /// both the target and the selected ion.
        /// </summary>
        public double Precursor, Target;
        public int Charge;
        /// <summary>
        /// Double starts true, so arrays are 64-bit unless a test turns it off. Zlib starts false.
        /// </summary>
        public bool Negative, Zlib, Double = true;
        /// <summary>
        /// Left null, Write chooses a default filter string that depends on the level.
        /// </summary>
        public string Filter;
    }

    public static class Mzml
    {
        /// <summary>
        /// Both flags come from the spectrum, so the m/z and intensity arrays of one spectrum
        /// always share precision and compression.
        /// </summary>
        static string Binary(double[] values, Spectrum s, string arrayName)
        {
            byte[] bytes;
            if (s.Double)
            {
                bytes = new byte[values.Length * 8];
                // BlockCopy counts bytes, not elements, so the length is bytes.Length: 3 values
                // copy 24 bytes, in the machine's byte order.
                Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            }
            else
            {
                // Narrowing to float halves the size, so 3 values become 12 bytes, at single
                // precision.
                float[] floats = Array.ConvertAll(values, v => (float)v);
                bytes = new byte[floats.Length * 4];
                Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
            }
            // Compression runs after packing, so the base64 text below encodes the compressed
            // bytes.
            if (s.Zlib) bytes = ZlibStream.CompressBuffer(bytes);
            return "<binaryDataArray>"
                + string.Format("<cvParam name=\"{0}\" value=\"\"/>", s.Double ? "64-bit float" : "32-bit float")
                + string.Format("<cvParam name=\"{0}\" value=\"\"/>", s.Zlib ? "zlib compression" : "no compression")
                + string.Format("<cvParam name=\"{0}\" value=\"\"/>", arrayName)
                + "<binary>" + Convert.ToBase64String(bytes) + "</binary></binaryDataArray>\n";
        }

        public static void Write(string path, IList<Spectrum> spectra)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<mzML xmlns=\"http://psi.hupo.org/ms/mzml\" version=\"1.1.0\">\n");
            sb.Append("<fileDescription><sourceFileList count=\"1\"><sourceFile id=\"RAW1\" name=\"run.raw\" location=\"file:///\">"
                + "<cvParam name=\"Thermo RAW format\" value=\"\"/></sourceFile></sourceFileList></fileDescription>\n");
            sb.Append("<referenceableParamGroupList count=\"2\">\n"
                + "<referenceableParamGroup id=\"Other\"><cvParam name=\"instrument serial number\" value=\"1\"/></referenceableParamGroup>\n"
                + "<referenceableParamGroup id=\"Common\"><cvParam name=\"Q Exactive\" value=\"\"/></referenceableParamGroup>\n"
                + "</referenceableParamGroupList>\n");
            sb.Append("<instrumentConfigurationList count=\"1\"><instrumentConfiguration id=\"IC1\"><referenceableParamGroupRef ref=\"Common\"/>"
                + "</instrumentConfiguration></instrumentConfigurationList>\n");
            sb.Append(string.Format("<run id=\"r1\"><spectrumList count=\"{0}\">\n", spectra.Count));
            for (int i = 0; i < spectra.Count; i++)
            {
                Spectrum s = spectra[i];
                // A null Id becomes "scan=" plus the one-based position, so the third spectrum is
                // "scan=3", while index stays zero-based. defaultArrayLength is taken from Mz
                // alone, so Mz must not be null.
                sb.AppendFormat("<spectrum index=\"{0}\" id=\"{1}\" defaultArrayLength=\"{2}\">\n", i, s.Id ?? "scan=" + (i + 1), s.Mz.Length);
                sb.AppendFormat("<cvParam name=\"ms level\" value=\"{0}\"/>\n", s.Level);
                if (s.Negative) sb.Append("<cvParam name=\"negative scan\" value=\"\"/>\n");
                sb.Append("<cvParam name=\"centroid spectrum\" value=\"\"/>\n");
                // Level 1 and higher levels get different default filter strings, unless Filter is
                // set.
                sb.AppendFormat("<scanList><scan><cvParam name=\"scan start time\" value=\"{0}\"/><cvParam name=\"filter string\" value=\"{1}\"/></scan></scanList>\n",
                    s.RtMinutes, s.Filter ?? (s.Level == 1 ? "FTMS + p NSI Full ms" : "FTMS + c NSI d Full ms2 500.00@hcd30.00"));
                if (s.Level > 1)
                {
                    // The isolation offsets are fixed at 1 on each side. The charge cvParam is
                    // written only for a positive Charge.
                    sb.AppendFormat("<precursorList><precursor><isolationWindow><cvParam name=\"isolation window target m/z\" value=\"{0}\"/>"
                        + "<cvParam name=\"isolation window lower offset\" value=\"1\"/><cvParam name=\"isolation window upper offset\" value=\"1\"/></isolationWindow>"
                        + "<selectedIonList><selectedIon><cvParam name=\"selected ion m/z\" value=\"{1}\"/>{2}</selectedIon></selectedIonList></precursor></precursorList>\n",
                        s.Target > 0 ? s.Target : s.Precursor, s.Precursor,
                        s.Charge > 0 ? string.Format("<cvParam name=\"charge state\" value=\"{0}\"/>", s.Charge) : "");
                }
                // The count of 2 matches the two Binary calls that follow.
                sb.Append("<binaryDataArrayList count=\"2\">\n" + Binary(s.Mz, s, "m/z array") + Binary(s.Intensity, s, "intensity array") + "</binaryDataArrayList>\n");
                sb.Append("</spectrum>\n");
            }
            sb.Append("</spectrumList></run>\n</mzML>\n");
            File.WriteAllText(path, sb.ToString());
        }
    }
}
