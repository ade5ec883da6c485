/*
 * Reads an XML file element by element without building a tree. XMLReader fills a large character
 * buffer, ReadLine cuts out one tag plus the text up to the next tag, and Read splits that into an
 * Element with a name, unquoted attribute values and a trailing text value. Closing tags, '<?' and
 * '<!' lines are skipped. At end of input, Read clears isOpen and returns null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

namespace Xtract {
    class Element {
        public string name, value;
        public Dictionary<string, string> attributes;
        public Element() {
            this.name = "";
            this.value = "";
            this.attributes = new Dictionary<string, string>();
        }
    }

    class XMLReader {
        StreamReader reader;
        public bool isOpen = false;
        public char[] buff;
        public int buffind, bufflen = 33554432;

        public string xmlFilePath = "";

        public XMLReader(string xmlFilePath) {
            this.xmlFilePath = xmlFilePath;
            reader = new StreamReader(xmlFilePath);
            isOpen = true;
            bufflen = 33554432;
            buffind = bufflen;
            buff = new char[bufflen];
        }

        /// <summary>
        /// Peeks at the current character without advancing; callers move buffind themselves.
        /// bufflen becomes the count actually read, so at end of stream it is 0 and '\0' is
        /// returned.
        /// </summary>
        public char ReadChar() {
            if (buffind == bufflen) {
                bufflen = reader.Read(buff, 0, bufflen);
                buffind = 0;
            }
            if (buffind == bufflen) return '\0';
            return buff[buffind];
        }

        public void Close() {
            reader.Close();
        }

        string ReadLine() {
            StringBuilder s = new StringBuilder();
            bool isOut = true, tagEnded = false; char lastCha = '\0';
            // Keeps going past the first '<' while isOut is true, then stops before the next '<'
            // seen while isOut is false. Quote pairs are tracked by XOR: lastCha holds the opening
            // quote and returns to '\0' when the same quote closes it.
            while (ReadChar() > '\0' && (isOut || ReadChar() != '<')) {
                char thisCha = ReadChar(); buffind++; s.Append(thisCha);
                if (isOut && thisCha == '<') isOut = false;
                else if (thisCha == '>' && lastCha == '\0') tagEnded = true; // quotes in the text after the tag are plain text
                else if (!tagEnded && (thisCha == '\'' || thisCha == '\"')) {
                    if (thisCha == lastCha || lastCha == '\0') {
                        isOut = !isOut; lastCha ^= thisCha;
                    }
                }
            }
            // Whitespace runs collapse to one space, which NxtDelimiterInd relies on because it
            // splits only at ' '.
            return Regex.Replace(s.ToString().Trim(), @"\s+", " ");
        }

        /// <summary>
        /// Returns the index of the next space outside quotes that is not beside '=', or of '&gt;',
        /// or of a '/' directly before '&gt;'. Here isOut is true inside quotes.
        /// </summary>
        int NxtDelimiterInd(string line, int iStart) {
            int i = iStart; bool isOut = false; char lastCha = '\0';
            while (line[i] == ' ') ++i;
            if (line[i] == '>') return i;
            while (i < line.Length) {
                if (!isOut && (line[i] == ' ' && line[i - 1] != '=' && (i + 1 == line.Length || line[i + 1] != '=') || line[i] == '>'
                    || line[i] == '/' && i > iStart && i + 1 < line.Length && line[i + 1] == '>')) return i;
                if (line[i] == '\'' || line[i] == '\"') {
                    if (line[i] == lastCha || lastCha == '\0') {
                        isOut = !isOut; lastCha ^= line[i];
                    }
                }
                i++;
            }
            return i;
        }

        /// <summary>
        /// Read the next element;
        /// </summary>
        /// <returns></returns>
        public Element Read() {
            // Starting with '</' forces at least one ReadLine.
            string line = "</";
            while (line.StartsWith("</") || line.StartsWith("<?") || line.StartsWith("<!")) line = ReadLine();
            if (line.Length == 0) { this.isOpen = false; return null; }

            Element element = new Element();

            int leftInd, rightInd;
            leftInd = 1;
            // For example, '<spectrum index="0" id="a b">x' gives the name spectrum, attributes
            // index=0 and id=a b with their quotes stripped, and the value x. In '<cvParam
            // a="1"/>', the lone '/' token has no '=' and is skipped.
            rightInd = NxtDelimiterInd(line, leftInd);
            element.name = line.Substring(leftInd, rightInd - leftInd);
            while (line[rightInd] != '>') {
                leftInd = rightInd;
                rightInd = NxtDelimiterInd(line, leftInd);
                string str = line.Substring(leftInd, rightInd - leftInd).Trim();
                if (str.Contains('=')) { //* Some elements contains character '=' but split by ' ', check it;
                    int ind = str.IndexOf('=');
                    string left = str.Substring(0, ind).Trim(), right = str.Substring(ind + 1).Trim();
                    element.attributes[left] = right.Substring(1, right.Length - 2);
                }
            }
            element.value = line.Substring(rightInd + 1).Trim();

            return element;
        }
    }
}
