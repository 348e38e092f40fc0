using System;
using System.Data;
using System.ServiceProcess;

namespace PelneLin
{
    public partial class PelneLin : ServiceBase
    {
        /// <summary>
        /// Renames the tables in place by position and returns true whether or not anything was
        /// renamed.
        /// </summary>
        public bool ReNameExcelTable(ref DataSet Lobjds)
        {
            int Lint = 0;
            // A null DataSet or one with no tables is left untouched.
            if ((Lobjds != null) && (Lobjds.Tables.Count > 0) )
            {
                string[] LobjStrArray = new string[Lobjds.Tables.Count];
                string[] LobjNames = new string[] { "detail_s1", "header_1_s1", "header_2_s1" ,"header_3_s1","header_4_s1","style_s1",
                                                        "detail_s2", "header_1_s2", "header_2_s2" ,"header_3_s2","header_4_s2","style_s2"};
                // Math.Min keeps the copy within both arrays. For example, with three tables only
                // detail_s1, header_1_s1 and header_2_s1 are copied, and they name tables 0, 1 and
                // 2.
                Array.Copy(LobjNames, LobjStrArray, Math.Min(LobjNames.Length, LobjStrArray.Length));
                for (int Li = 0; Li <= Lobjds.Tables.Count - 1; Li++)
                {
                    if ( (LobjStrArray != null) && (LobjStrArray.Length > 0))
                    {
                        // Lint advances in step with Li, so table Li takes the Li-th name.
                        Lobjds.Tables[Li].TableName = LobjStrArray[Lint++];
                    }
                }
                LobjStrArray = null;
            }
            return (true);
        }

    }
}
