/*
 * Reads every sheet of the workbook named by the first argument into a DataSet, prints each
 * sheet's row count and column names, keeps the sheet named by the second argument and its row
 * count in DO, then writes the whole DataSet to the path given as the third argument. The DO
 * fields are set before the import and export calls because those calls receive their values.
 */
using System;
using System.Data;

namespace SFMS_Reconciliation
{
    /// <summary>
    /// Imports a workbook into DO, picks one sheet and exports the whole workbook again.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // With fewer than three arguments, the program prints the usage and exits before DO is
            // touched.
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Example <workbook> <sheet> <output workbook>");
                return;
            }

            // The connection string keeps {0} for the file, as ExcelReaderWriter expects
            DO.strConnectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};Extended Properties=\"Excel 12.0 Xml;HDR=YES\"";
            DO.strIbrFilePath = args[0];
            DO.strSelectedIBRSheet = args[1];

            // Import every sheet
            DataSet ds = ExcelReaderWriter.ImportFromExcel(DO.strConnectionString, DO.strIbrFilePath);
            foreach (DataTable table in ds.Tables)
            {
                string[] columns = new string[table.Columns.Count];
                for (int i = 0; i < columns.Length; i++)
                {
                    columns[i] = table.Columns[i].ColumnName;
                }
                Console.WriteLine("{0}: {1} rows; columns {2}", table.TableName, table.Rows.Count, string.Join(", ", columns));
            }

            // Keep the selected sheet
            if (!ds.Tables.Contains(DO.strSelectedIBRSheet))
            {
                // Sheet names are gathered only for this message, and the program returns before
                // DO.dtIBRData is set or any file is written.
                string[] sheets = new string[ds.Tables.Count];
                for (int i = 0; i < sheets.Length; i++)
                {
                    sheets[i] = ds.Tables[i].TableName;
                }
                Console.WriteLine("No sheet '{0}'; the workbook has: {1}", DO.strSelectedIBRSheet, string.Join(", ", sheets));
                return;
            }
            DO.dtIBRData = ds.Tables[DO.strSelectedIBRSheet];
            DO.totalIBRDRows = DO.dtIBRData.Rows.Count;
            Console.WriteLine("Selected {0}: {1} rows", DO.dtIBRData.TableName, DO.totalIBRDRows);

            // Export the whole data set
            DO.strFailRepFilePath = args[2];
            // Every table in ds is exported, not only the selected one. Passing true lets an
            // existing output workbook be replaced instead of failing on a sheet that is already
            // there.
            ExcelReaderWriter.ExportToExcel(ds, DO.strConnectionString, DO.strFailRepFilePath, true);
            Console.WriteLine("Written to {0}", DO.strFailRepFilePath);
        }
    }
}
