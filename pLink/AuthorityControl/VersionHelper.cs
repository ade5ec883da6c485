/*
 * Holds the tool's version parts, starting from built-in defaults that the constructor overwrites
 * with any values found in the file at Constants.PATH_VERSION_. The parts can then be joined into
 * one version string, and the git part is kept but never included in it.
 */
namespace pLink.AuthorityControl
{
    using pLink.SDK;

    using System;
    using System.IO;

    internal class VersionHelper
    {
        public string major_version_ = "2";

        public string minor_version_ = "3";

        public string patch_version_ = "0";

        public string git_version_ = "0";

        public VersionHelper()
        {
            // The return value is ignored, so a missing file silently leaves the defaults in
            // place.
            ParseVersionFile();
        }

        public string GetFullVersion(string delimiter = ".")
        {
            // With the defaults and "-", this gives "2-3-0".
            return major_version_ + delimiter + minor_version_ + delimiter + patch_version_;
        }

        public bool ParseVersionFile()
        {
            if (File.Exists(Constants.PATH_VERSION_) == true)
            {
                string line;
                StreamReader reader = new StreamReader(Constants.PATH_VERSION_);
                while ((line = reader.ReadLine()) != null)
                {
                    // The checks run in order, so a line holding several keys only sets the first
                    // one matched.
                    if (line.IndexOf("VER_MAJOR") != -1)
                    {
                        int qidx = line.IndexOf("\"");
                        int lastqidx = line.LastIndexOf("\"");
                        // The value is the text between the first and last double quote on the
                        // line, so every matched line needs its value quoted.
                        major_version_ = line.Substring(qidx + 1, lastqidx - qidx - 1);
                    }
                    else if (line.IndexOf("VER_MINOR") != -1)
                    {
                        int qidx = line.IndexOf("\"");
                        int lastqidx = line.LastIndexOf("\"");
                        minor_version_ = line.Substring(qidx + 1, lastqidx - qidx - 1);
                    }
                    else if (line.IndexOf("VER_PATCH") != -1)
                    {
                        int qidx = line.IndexOf("\"");
                        int lastqidx = line.LastIndexOf("\"");
                        patch_version_ = line.Substring(qidx + 1, lastqidx - qidx - 1);
                    }
                    else if (line.IndexOf("VER_GIT") != -1)
                    {
                        int qidx = line.IndexOf("\"");
                        int lastqidx = line.LastIndexOf("\"");
                        git_version_ = line.Substring(qidx + 1, lastqidx - qidx - 1);
                        // Reading stops at the git line, so any keys after it are ignored.
                        break;
                    }
                }

                reader.Close();
                return true;
            }

            // False means nothing was read and every field keeps its default.
            return false;
        }
    }
}
