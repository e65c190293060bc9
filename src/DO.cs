/*
 * Static properties hold the process-wide state: Excel file paths, a connection string, selected
 * sheet names and their loaded tables. Nothing is initialised here, so each member is null, zero
 * or false until some code assigns it, and every reader sees the last value written.
 */
using System.Data;

namespace SFMS_Reconciliation
{
  public class DO
    {
        public static string strIbrFilePath { get; set; }
        public static string strConnectionString { get; set; }
        public static string strSuccFilePath { get; set; }
        public static string strFailFilePath { get; set; }

        public static string strSelectedIBRSheet { get; set; }
        public static string strSelectedSuccessSheet { get; set; }
        public static string strSelectedFailedSheet { get; set; }

        /// <summary>
        /// These tables are shared references, not copies.
        /// </summary>
        public static DataTable dtIBRData { get; set; }
        public static DataTable dtSuccessData { get; set; }
        public static DataTable dtFailedData { get; set; }

        public static string strFailRepFilePath { get; set; }

        public static string strTransDate { get; set; }
        public static string strRefNumber { get; set; }

        public static int totalIBRDRows { get; set; }
        public static DataSet dsSuccSheets { get; set; }

        public static bool failedRecordsTallied { get; set; }
    }
}
