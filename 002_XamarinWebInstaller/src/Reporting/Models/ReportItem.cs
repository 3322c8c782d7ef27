/*
 * Holds the fields of one report as settable properties and can copy itself into a separate
 * instance.
 */
using System;

namespace Xamarin.Web.Installer.Reporting.Models
{
    public class ReportItem
    {
        public Guid UID { get; set; }
        public Guid MID { get; set; }
        public string TID { get; set; }
        public string Tag { get; set; }
        public string Message { get; set; }
        public string ML { get; set; }
        public string Os64Bit { get; set; }
        public string PlatformID { get; set; }
        public string OSVersion { get; set; }
        public string OSVersionString { get; set; }
        public string OSFlavor { get; set; }
        public string OSName { get; set; }
        public string IV { get; set; }
        public string CName { get; set; }
        public string CPre { get; set; }
        public string CVer { get; set; }
        public string IS { get; set; }
        public string FC { get; set; }
        public string DB { get; set; }

        /// <summary>
        /// Copies all nineteen properties into a new instance. Guids and strings are immutable, so
        /// setting a property on the copy never changes the source. A property added to the class
        /// must also be listed here, or clones leave it at its default.
        /// </summary>
        public ReportItem Clone()
        {
            return new ReportItem {
                UID = UID,
                MID = MID,
                TID = TID,
                Tag = Tag,
                Message = Message,
                ML = ML,
                Os64Bit = Os64Bit,
                PlatformID = PlatformID,
                OSVersion = OSVersion,
                OSVersionString = OSVersionString,
                OSFlavor = OSFlavor,
                OSName = OSName,
                IV = IV,
                CName = CName,
                CPre = CPre,
                CVer = CVer,
                IS = IS,
                DB = DB,
                FC = FC
            };
        }
    }
}
