/*
 * Plain data holder for a chain and property ID, an expiry date, and a file type, path and name
 * format.
 */
using System;

namespace PelneLin
{
    public class UrlParameters
    {
        public string ChainID { get; set; }
        public string PropertyID { get; set; }
        public DateTime ExpiryDate { get; set; }
        public string FileType { get; set; }
        public string FilePath { get; set; }
        public string FileNameFormat { get; set; }
    }
}
