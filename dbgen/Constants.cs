/*
 * Holds the static settings for one licensed product chosen out of five parallel entries. Every
 * per-product array is indexed by SOFTWARE_, which MainWindow sets from the command line before
 * any window reads these values. The dialog, license manager and main window all read from here,
 * so that mutable index is state shared across the whole program.
 */
using System;

namespace dbgen
{
    class Constants
    {
        /// <summary>
        /// Index into every per-product array below. It starts at 0 and is overwritten at startup,
        /// so the valid values are 0 to 4 for the five-entry arrays.
        /// </summary>
        public static int SOFTWARE_ = 0;
        /// <summary>
        /// Exit code passed to Application.Shutdown when the stored license matches, so the
        /// launching process can tell a success from any other exit.
        /// </summary>
        public static readonly int INT_SUCCESS_CODE_ = 1024;
        /// <summary>
        /// Folded into the public code as text through ToString. Changing this value, or the
        /// culture that formats it, changes every machine's activation code and invalidates
        /// licenses issued against the old one.
        /// </summary>
        public static readonly DateTime EXPIRED_TIME_ = DateTime.Parse("2028-1-10");
        /// <summary>
        /// LoadLicense returns this exact text when no license file exists, and CheckLicense
        /// compares against it by value to tell a missing file from a wrong one.
        /// </summary>
        public static readonly string MSG_NO_LICENSE_ = "Sorry, your license is missing.";
        public static readonly string MSG_INVALID_LICENSE_ = "Sorry, your license is invalid.";
        /// <summary>
        /// A relative path, so it resolves against the process working directory. The file holds
        /// one country name per line.
        /// </summary>
        public static readonly string PATH_COUNTRIES_ = "countries.ini";
        public static readonly string MSG_COUNTRIES_ERROR_ = "Sorry, The countries.ini cannot be opened!";
        public static readonly string MSG_INCOMPLETE_INFO_ = "All input must not be empty.";
        public static readonly string MSG_WRONG_EMAIL_ = "The format of email address is wrong.";

        /// <summary>
        /// The arrays from here through MSG_IMPORT_LICENSE_SUCCESS_ are parallel: entry i of each
        /// belongs to the same product. Adding a product means appending to every one of them at
        /// the same position.
        /// </summary>
        public static readonly string[] NAME_ = new string[] { "pLink", "soldeNia", "pGlyco", "pTop", "pGlyco3" };
        public static readonly string[] PATH_LICENSE_ = new string[] { "pLink.license", "soldeNia.license", "pGlyco.license", "pTop.license", "pGlyco3.license" };
        public static readonly string[] EMAIL_ = new string[] { "support@registration.example", "team2@institute.example", "team3@institute.example", "team4@institute.example", "team3@institute.example" };
        public static readonly string[] DIALOG_TITLE_ = new string[] { "pLink License Dialog", "soldeNia License Dialog", "pGlyco License Dialog", "pTop License Dialog", "pGlyco3 License Dialog" };
        /// <summary>
        /// Pack URIs into the application's embedded resources; entries 2 and 4 point at the same
        /// icon.
        /// </summary>
        public static readonly string[] ICON_PATH_ = new string[] { "pack://application:,,,/images/pLink.ico", "pack://application:,,,/images/soldeNia.ico", "pack://application:,,,/images/pGlyco.ico", "pack://application:,,,/images/pTop.ico", "pack://application:,,,/images/pGlyco.ico" };
        public static readonly string[] HINT_USED_FOR_ = new string[]
        {
            "You can share your interesting research with us here, for example what kind of cross-linker or species sample you are analyzing.",
            "You can share your interesting research with us here, for example what kind of sample you are analyzing.",
            "You can share your interesting research with us here, for example what kind of glycopeptides you are analyzing.",
            "You can share your interesting research with us here, for example what kind of proteins you are analyzing.",
            "You can share your interesting research with us here, for example what kind of glycopeptides you are analyzing."
        };
        /// <summary>
        /// Built from EMAIL_ at type initialization, so this field must stay declared after EMAIL_.
        /// Static initializers run in textual order, and an earlier position would index a
        /// still-null array and throw.
        /// </summary>
        public static readonly string[] MSG_COPY_HINT_ = new string[] { "Please paste (Ctrl+V) the registration information into the body of your e-mail and send it to " + EMAIL_[0] + ".",
                                                                         "Please paste (Ctrl+V) the registration information into the body of your e-mail and send it to "+EMAIL_[1] + ".",
                                                                         "Please paste (Ctrl+V) the registration information into the body of your e-mail and send it to "+EMAIL_[2] + ".",
                                                                         "Please paste (Ctrl+V) the registration information into the body of your e-mail and send it to "+EMAIL_[3] + ".",
                                                                         "Please paste (Ctrl+V) the registration information into the body of your e-mail and send it to "+EMAIL_[4] + "."
                                                                       };
        /// <summary>
        /// Unlike the per-product messages, this single text always names the first contact
        /// address, whatever the value of SOFTWARE_.
        /// </summary>
        public static readonly string MSG_COPY_HINT_STR_ = $"· Successfully copied to the clipboard.\n\n" +
                                                           $"* Please paste (Ctrl+V) this information on the http://register.example website for self-registration.\n" +
                                                           $"* Alternate registration website: http://register-mirror.example .\n\n" +
                                                           $"· The license will be sent to your work email directly.\n" +
                                                           $"· If you don't receive the license after submitting, contact us at {EMAIL_[0]}.\n";
        /// <summary>
        /// The same ordering rule as MSG_COPY_HINT_ applies: this field reads NAME_, which must
        /// already be initialized above it.
        /// </summary>
        public static readonly string[] MSG_IMPORT_LICENSE_SUCCESS_ = new string[] { "Import license successfully, please restart " + NAME_[0] + ".",
                                                                         "Import license successfully, please restart "+ NAME_[1] + ".",
                                                                         "Import license successfully, please restart "+ NAME_[2] + ".",
                                                                         "Import license successfully, please restart "+ NAME_[3] + ".",
                                                                         "Import license successfully, please restart "+ NAME_[4] + "."
                                                                       };
    }
}
