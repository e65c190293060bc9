using System;
using System.IO;
using System.Data;
using System.Data.OleDb;
using System.Data.Common;
using System.Collections.Generic;
using System.Text;

namespace SFMS_Reconciliation
{
    /// <summary>
    /// Useful Excel reader writer class of C#.NET
    /// </summary>
    public class ExcelReaderWriter
    {
        #region Class data types
        /// <summary>
        /// Keys are the lower-cased CLR type names that getCreateTableCommand matches against.
        /// </summary>
        private struct ClassDataTypes
        {
            // Helper constants for data type
            public const string SHORT = "int16";
            public const string INT = "int32";
            public const string LONG = "int64";
            public const string STRING = "string";
            public const string DATE = "datetime";
            public const string BOOL = "boolean";
            public const string DECIMAL = "decimal";
        }
        #endregion

        #region Excel data types
        /// <summary>
        /// Column type keywords used in the CREATE TABLE statement sent to the spreadsheet driver.
        /// </summary>
        private struct ExcelDataTypes
        {
            // Excel data type names
            public const string NUMBER = "NUMBER";
            public const string DATETIME = "DATETIME";
            public const string STRING = "STRING";
        }
        #endregion

        #region Constants
        /// <summary>
        /// Extended-property key that lets a DataTable be exported under a sheet name other than
        /// its TableName.
        /// </summary>
        public const string TABLE_NAME_PROPERTY = "TableName";
        #endregion

        #region Import excel file as a DataSet
        /// <summary>
        /// Import data from excel sheets (which must have column headers defined) into a dataset
        /// </summary>
        /// <param name="connectionString">Excel connection string</param>
        /// <param name="fileName">Excel file name with full path</param>
        /// <returns>DataSet containing one or more DataTable for each Excel sheet loaded</returns>
        public static DataSet ImportFromExcel(string connectionString, string fileName)
        {
            // Create a DataSet
            DataSet dataSet = new DataSet();

            // Need to format the connection string with filename to access
            connectionString = string.Format(connectionString, fileName);

            // Get Excel sheet names
            string[] sheetNames = getExcelSheetNames(connectionString);

            // Create a new factory for the OLE DB provider
            DbProviderFactory factory = DbProviderFactories.GetFactory("System.Data.OleDb");

            // Create a new OLE DB data adapter
            DbDataAdapter dataAdapter = factory.CreateDataAdapter();

            // Create new connection based on the factory
            using (DbConnection conn = factory.CreateConnection())
            {
                // Assign the connection string
                conn.ConnectionString = connectionString;

                // Loop thru' all the worksheets
                foreach (string sheetName in sheetNames)
                {
                    // Create a new command to access the sheet
                    DbCommand cmd = factory.CreateCommand();

                    // Select all content of the sheet
                    cmd.CommandText = string.Format("SELECT * FROM [{0}]", sheetName);

                    // Connect the command to the connection
                    cmd.Connection = conn;

                    // Connect the command to the data adapter
                    dataAdapter.SelectCommand = cmd;

                    // Create new data table with sheet name, dropping the quotes the driver puts
                    // round names with a space, and the trailing $
                    string tableName = sheetName.Trim('\'');
                    DataTable dataTable = new DataTable(tableName.Remove(tableName.Length - 1, 1));

                    // Fill the data table with excel sheet content
                    dataAdapter.Fill(dataTable);

                    // Add the data table to the data set
                    dataSet.Tables.Add(dataTable);

                }// Move to next worksheet for import
            }

            // Finished
            return dataSet;
        }
        #endregion

        #region Export data set to Excel file format
        /// <summary>
        /// Export DataSet to an Excel sheet with same file name. Note if the filename exist then it will first delete it.
        /// </summary>
        /// <param name="dataSet">DataSet which need to be exported</param>
        /// <param name="connectionString">Excel connection string</param>
        /// <param name="fileName">Excel file name with full path which need to be exported</param>
        /// <param name="deleteExistFile">Flat whether to delete existing file or not</param>
        public static void ExportToExcel(DataSet dataSet, string connectionString, string fileName, bool deleteExistFile)
        {
            // Check the flag
            if (deleteExistFile)
            {
                // Delete existing file 
                if (File.Exists(fileName))
                {
                    // The driver will not create a sheet over an existing one of the same name, so
                    // the whole file is removed first when asked; otherwise the following CREATE
                    // TABLE can fail.
                    File.Delete(fileName);
                }
            }

            // Call the main export to excel function
            ExportToExcel(dataSet, connectionString, fileName);
        }

        /// <summary>
        /// Export DataSet to an Excel sheet with same file name. Note before calling this function you must delete
        /// the existing file otherwise this will fail.
        /// </summary>
        /// <param name="dataSet">DataSet which need to be exported</param>
        /// <param name="connectionString">Excel connection string</param>
        /// <param name="fileName">Excel file name with full path which need to be exported</param>
        public static void ExportToExcel(DataSet dataSet, string connectionString, string fileName)
        {
            // Check whether dataset specified is nothing
            if (dataSet != null && dataSet.Tables.Count > 0)
            {
                // Create connection to Excel
                using (OleDbConnection connection = new OleDbConnection(string.Format(connectionString, fileName)))
                {
                    // Open the connection
                    connection.Open();

                    // Create table(s) and insert data into table(s)
                    foreach (DataTable dataTable in dataSet.Tables)
                    {
                        // Create the table
                        new OleDbCommand(getCreateTableCommand(dataTable), connection).ExecuteNonQuery();

                        // Insert a row to the table
                        for (int i = 0; i < dataTable.Rows.Count; i++)
                        {
                            // One INSERT is run per row, so time grows with row count; a failure
                            // partway leaves earlier rows already written, as there is no
                            // transaction.
                            new OleDbCommand(getInsertCommand(dataTable, i), connection).ExecuteNonQuery();
                        }// for rows
                    } // with table in dataset

                    // Close connection
                    connection.Close();
                }
            }
        }
        #endregion

        #region Get all sheet names in excel file (private function)
        private static string[] getExcelSheetNames(string connectionString)
        {
            // The schema table is read inside the using block, before the connection is disposed.
            System.Data.DataTable dtExcelSchema = null;
            string[] sheetNames = null;

            using (OleDbConnection connection = new OleDbConnection(connectionString))
            {
                // Open the connection
                connection.Open();

                // Get schema
                dtExcelSchema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);

                // No schema then nothing to return
                if (dtExcelSchema == null)
                {
                    // A null return here makes the caller's foreach throw, since ImportFromExcel
                    // does not check for null.
                    return null;
                }

                // Create array
                sheetNames = new string[dtExcelSchema.Rows.Count];

                // Loop thru' table and retrieve all sheet names into array
                int i = 0;
                foreach (DataRow row in dtExcelSchema.Rows)
                {
                    // Schema rows hold names in driver form, usually with a trailing $ for
                    // worksheets; ImportFromExcel relies on that last character being present and
                    // strips it.
                    sheetNames[i++] = row["TABLE_NAME"].ToString();
                }
            }

            return sheetNames;
        }
        #endregion

        #region Generate table creation SQL (part of private functions)
        private static string getCreateTableCommand(DataTable dataTable)
        {
            // Get data type dictionary
            Dictionary<string, string> dataTypeDictionary = getExcelDataTypeList();

            // Build create table command
            StringBuilder sqlCmd = new StringBuilder();

            // Build create table command
            sqlCmd.AppendFormat("CREATE TABLE [{0}] (", getExcelSheetName(dataTable));
            foreach (DataColumn col in dataTable.Columns)
            {
                // Get data type
                string dataType = ExcelDataTypes.STRING;
                // Lookup is by the lower-cased CLR type name, so Int32 becomes "int32"; any type
                // not in the dictionary, such as Double or Guid, falls back to STRING.
                if (dataTypeDictionary.ContainsKey(col.DataType.Name.ToString().ToLower()))
                {
                    dataType = dataTypeDictionary[col.DataType.Name.ToString().ToLower()];
                }

                // Append field columns
                sqlCmd.AppendFormat("[{0}] {1},", col.Caption.Replace(' ', '_'), dataType);
            }

            // Remove last comma and close bracket and return command
            sqlCmd = sqlCmd.Replace(',', ')', sqlCmd.ToString().LastIndexOf(','), 1);
            return sqlCmd.ToString();
        }
        #endregion

        #region Generate insert SQL command with a loop (part of private functions)
        private static string getInsertCommand(DataTable dataTable, int rowIndex)
        {
            StringBuilder sqlCmd = new StringBuilder();

            // The driver addresses an existing worksheet as "Name$", while CREATE TABLE above uses
            // the bare name; both go through getExcelSheetName so the two names match.
            sqlCmd.AppendFormat("INSERT INTO [{0}$](", getExcelSheetName(dataTable));
            foreach (DataColumn col in dataTable.Columns)
            {
                sqlCmd.AppendFormat("[{0}],", col.Caption.Replace(' ', '_'));
            }
            // The same last-comma swap closes the column list; the values list below is closed the
            // same way.
            sqlCmd = sqlCmd.Replace(',', ')', sqlCmd.ToString().LastIndexOf(','), 1);
            sqlCmd.Append("VALUES (");
            foreach (DataColumn col in dataTable.Columns)
            {
                // Every value is sent as a quoted literal with single quotes doubled, so O'Brien
                // becomes 'O''Brien'; DBNull becomes NULL, which NUMBER and DATETIME columns take.
                sqlCmd.AppendFormat(dataTable.Rows[rowIndex].IsNull(col) ? "NULL," : "'{0}',", dataTable.Rows[rowIndex][col].ToString().Replace("'", "''"));
            }
            sqlCmd = sqlCmd.Replace(',', ')', sqlCmd.ToString().LastIndexOf(','), 1);

            return sqlCmd.ToString();
        }
        #endregion

        #region Private functions
        /// <summary>
        /// The "TableName" extended property, when present, overrides DataTable.TableName; spaces
        /// become underscores so names fit the unquoted forms the driver accepts.
        /// </summary>
        private static string getExcelSheetName(DataTable dataTable)
        {
            string sheetName = dataTable.TableName;
            if (dataTable.ExtendedProperties.ContainsKey(TABLE_NAME_PROPERTY))
            {
                sheetName = dataTable.ExtendedProperties[TABLE_NAME_PROPERTY].ToString();
            }
            // Column captions get the same space-to-underscore change, so create and insert agree
            // on column names.
            return sheetName.Replace(' ', '_');
        }

        /// <summary>
        /// A new dictionary is built on each call, once per exported table.
        /// </summary>
        private static Dictionary<string, string> getExcelDataTypeList()
        {
            // Helper function to compare .NET to Excel type and build the list (not sure what will happen to Latin1_General_BIN)
            // note as Excel does not allow primary key to be defined during creation of table we don't need to do any
            // identifier creation. Identifier properties are defined for JET engine rafter than Excel dialect though they 
            // are also called Microsoft Access data types.
            // Just go through web pages for more info
            // Data Types: http://support.microsoft.com/kb/189897
            // To update entire schema from a DataTable: http://www.codeproject.com/kb/linq/LINQAugust.aspx?print=true

            return new Dictionary<string, string>() { 
                { ClassDataTypes.SHORT, ExcelDataTypes.NUMBER }, 
                { ClassDataTypes.INT, ExcelDataTypes.NUMBER }, 
                { ClassDataTypes.LONG, ExcelDataTypes.NUMBER }, 
                { ClassDataTypes.STRING, ExcelDataTypes.STRING }, 
                { ClassDataTypes.DATE, ExcelDataTypes.DATETIME }, 
                { ClassDataTypes.BOOL, ExcelDataTypes.STRING }, // special nb. has yes/no constant instead of true false (hard to remmeber)
                { ClassDataTypes.DECIMAL, ExcelDataTypes.NUMBER } 
                                };
        }
        #endregion
    }
}
