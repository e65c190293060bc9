// Stand-in for the Windows-only OLE DB Excel driver (System.Data.OleDb) and for the framework's
// provider registry (DbProviderFactories.GetFactory), compiled into the library off Windows only.
// It reads and writes the workbook that the connection string's Data Source names through NPOI
// (.xls as HSSF, anything else as XSSF) and understands just the SQL that ExcelReaderWriter sends.
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace System.Data.Common
{
    /// <summary>
    /// Provider registry holding the one provider that ExcelReaderWriter asks for.
    /// </summary>
    public static class DbProviderFactories
    {
        public static DbProviderFactory GetFactory(string providerInvariantName)
        {
            if (providerInvariantName == "System.Data.OleDb")
            {
                return OleDbFactory.Instance;
            }
            throw new ArgumentException("Unknown provider: " + providerInvariantName);
        }
    }
}

namespace System.Data.OleDb
{
    public static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = Guid.NewGuid();
    }

    public sealed class OleDbFactory : DbProviderFactory
    {
        public static readonly OleDbFactory Instance = new OleDbFactory();

        public override DbConnection CreateConnection() { return new OleDbConnection(); }
        public override DbCommand CreateCommand() { return new OleDbCommand(); }
        public override DbDataAdapter CreateDataAdapter() { return new OleDbDataAdapter(); }
    }

    public class OleDbDataAdapter : DbDataAdapter
    {
    }

    /// <summary>
    /// A connection to one workbook file, loaded when first used and written back on Close when a
    /// command changed it.
    /// </summary>
    public class OleDbConnection : DbConnection
    {
        private ConnectionState state = ConnectionState.Closed;
        private IWorkbook workbook;
        private ICellStyle dateStyle;

        /// <summary>Column types of the sheets that CREATE TABLE added, by sheet name.</summary>
        internal readonly Dictionary<string, string[]> ColumnTypes = new Dictionary<string, string[]>();
        internal bool Changed;

        public OleDbConnection() { }
        public OleDbConnection(string connectionString) { ConnectionString = connectionString; }

        public override string ConnectionString { get; set; }
        public override string Database { get { return ""; } }
        public override string DataSource { get { return (string)new DbConnectionStringBuilder { ConnectionString = ConnectionString }["Data Source"]; } }
        public override string ServerVersion { get { return ""; } }
        public override ConnectionState State { get { return state; } }

        public override void Open() { state = ConnectionState.Open; }

        public override void Close()
        {
            if (Changed)
            {
                using (FileStream stream = File.Create(DataSource))
                {
                    workbook.Write(stream);
                }
            }
            workbook = null;
            dateStyle = null;
            Changed = false;
            state = ConnectionState.Closed;
        }

        /// <summary>
        /// Disposing closes, so rows written before a failed command are kept, as with the driver.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The workbook of the file; a missing file throws, or starts a new workbook when create is set.
        /// </summary>
        internal IWorkbook Workbook(bool create)
        {
            if (workbook == null)
            {
                string fileName = DataSource;
                bool xls = fileName.EndsWith(".xls", StringComparison.OrdinalIgnoreCase);
                if (create && !File.Exists(fileName))
                {
                    workbook = xls ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook();
                }
                else
                {
                    MemoryStream stream = new MemoryStream(File.ReadAllBytes(fileName));
                    workbook = xls ? (IWorkbook)new HSSFWorkbook(stream) : new XSSFWorkbook(stream);
                }
            }
            return workbook;
        }

        /// <summary>
        /// The date format of DATETIME cells, added to the workbook when the first date is written.
        /// </summary>
        internal ICellStyle DateStyle()
        {
            if (dateStyle == null)
            {
                dateStyle = workbook.CreateCellStyle();
                dateStyle.DataFormat = workbook.CreateDataFormat().GetFormat("yyyy-mm-dd hh:mm:ss");
            }
            return dateStyle;
        }

        /// <summary>
        /// Lists each worksheet as "Name$" in a TABLE_NAME column, quoted as "'My Name$'" when the
        /// name has a space, as the driver does.
        /// </summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            DataTable table = new DataTable("Tables");
            table.Columns.Add("TABLE_NAME");
            IWorkbook book = Workbook(false);
            for (int i = 0; i < book.NumberOfSheets; i++)
            {
                string name = book.GetSheetName(i) + "$";
                table.Rows.Add(name.Contains(" ") ? "'" + name + "'" : name);
            }
            return table;
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { throw new NotSupportedException(); }
        public override void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }
        protected override DbCommand CreateDbCommand() { return new OleDbCommand(null, this); }
    }

    /// <summary>
    /// Runs SELECT * FROM [Name$] (or ['Name$']), CREATE TABLE [Name] ([Col] TYPE,...) and
    /// INSERT INTO [Name$]([Col],...)VALUES ('v' or NULL,...) on the connection's workbook.
    /// </summary>
    public class OleDbCommand : DbCommand
    {
        private static readonly Regex Select = new Regex(@"^SELECT \* FROM \['?(.*)\$'?\]$", RegexOptions.Singleline);
        private static readonly Regex Create = new Regex(@"^CREATE TABLE \[(.*?)\] \((.*)\)$", RegexOptions.Singleline);
        private static readonly Regex Insert = new Regex(@"^INSERT INTO \[(.*?)\$\]\((.*?)\)VALUES \((.*)\)$", RegexOptions.Singleline);
        private static readonly Regex Column = new Regex(@"\[([^\]]*)\](?: (\w+))?");
        private static readonly Regex Value = new Regex(@"'((?:[^']|'')*)'|NULL");

        public OleDbCommand() { }
        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            DbConnection = connection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return null; } }
        protected override DbTransaction DbTransaction { get; set; }

        private OleDbConnection ExcelConnection { get { return (OleDbConnection)DbConnection; } }

        public override int ExecuteNonQuery()
        {
            Match create = Create.Match(CommandText), insert = Insert.Match(CommandText);
            if (create.Success)
            {
                string name = create.Groups[1].Value;
                IWorkbook book = ExcelConnection.Workbook(true);
                if (book.GetSheet(name) != null)
                {
                    throw new InvalidOperationException("Table '" + name + "' already exists.");
                }
                IRow header = book.CreateSheet(name).CreateRow(0);
                MatchCollection columns = Column.Matches(create.Groups[2].Value);
                string[] types = new string[columns.Count];
                for (int i = 0; i < columns.Count; i++)
                {
                    header.CreateCell(i).SetCellValue(columns[i].Groups[1].Value);
                    types[i] = columns[i].Groups[2].Value;
                }
                ExcelConnection.ColumnTypes[name] = types;
            }
            else if (insert.Success)
            {
                ISheet sheet = Sheet(insert.Groups[1].Value);
                string[] types;
                ExcelConnection.ColumnTypes.TryGetValue(sheet.SheetName, out types);
                List<ICell> header = sheet.GetRow(0).Cells;
                IRow row = sheet.CreateRow(sheet.LastRowNum + 1);
                MatchCollection columns = Column.Matches(insert.Groups[2].Value);
                MatchCollection values = Value.Matches(insert.Groups[3].Value);
                for (int i = 0; i < columns.Count; i++)
                {
                    // Values go to the header column of the same name; NULL and empty text stay blank,
                    // while an empty NUMBER or DATETIME value fails to parse, a type mismatch.
                    int index = header.FindIndex(headerCell => headerCell.ToString() == columns[i].Groups[1].Value);
                    string value = values[i].Groups[1].Value.Replace("''", "'");
                    string type = types != null ? types[index] : "STRING";
                    if (!values[i].Groups[1].Success || (value.Length == 0 && type == "STRING"))
                    {
                        continue;
                    }
                    ICell cell = row.CreateCell(index);
                    if (type == "NUMBER")
                    {
                        cell.SetCellValue(double.Parse(value, CultureInfo.CurrentCulture));
                    }
                    else if (type == "DATETIME")
                    {
                        cell.SetCellValue(DateTime.Parse(value, CultureInfo.CurrentCulture));
                        cell.CellStyle = ExcelConnection.DateStyle();
                    }
                    else
                    {
                        cell.SetCellValue(value);
                    }
                }
            }
            else
            {
                throw new NotSupportedException(CommandText);
            }
            ExcelConnection.Changed = true;
            return insert.Success ? 1 : 0;
        }

        /// <summary>
        /// Reads a sheet: the first row names the columns, each later row is a record.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            Match match = Select.Match(CommandText);
            if (!match.Success)
            {
                throw new NotSupportedException(CommandText);
            }
            ISheet sheet = Sheet(match.Groups[1].Value);
            DataTable table = new DataTable(sheet.SheetName);
            IRow header = sheet.GetRow(0);
            DataFormatter formatter = new DataFormatter();
            for (int c = 0; header != null && c < header.LastCellNum; c++)
            {
                // Double when all non-blank cells are plain numbers, DateTime when all are dates.
                bool numbers = true, dates = true;
                for (int r = 1; r <= sheet.LastRowNum; r++)
                {
                    ICell cell = sheet.GetRow(r)?.GetCell(c);
                    if (!IsBlank(cell))
                    {
                        bool date = cell.CellType == CellType.Numeric && DateUtil.IsCellDateFormatted(cell);
                        numbers &= cell.CellType == CellType.Numeric && !date;
                        dates &= date;
                    }
                }
                Type type = numbers == dates ? typeof(string) : numbers ? typeof(double) : typeof(DateTime);
                table.Columns.Add(formatter.FormatCellValue(header.GetCell(c)), type);
            }
            for (int r = 1; r <= sheet.LastRowNum; r++)
            {
                DataRow record = table.Rows.Add();
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    ICell cell = sheet.GetRow(r)?.GetCell(c);
                    Type type = table.Columns[c].DataType;
                    record[c] = IsBlank(cell) ? DBNull.Value
                        : type == typeof(double) ? cell.NumericCellValue
                        : type == typeof(DateTime) ? (DateTime)cell.DateCellValue
                        : (object)formatter.FormatCellValue(cell);
                }
            }
            return new DataTableReader(table);
        }

        private static bool IsBlank(ICell cell)
        {
            return cell == null || cell.CellType == CellType.Blank
                || (cell.CellType == CellType.String && cell.StringCellValue.Length == 0);
        }

        private ISheet Sheet(string name)
        {
            ISheet sheet = ExcelConnection.Workbook(false).GetSheet(name);
            if (sheet == null)
            {
                throw new InvalidOperationException("The sheet '" + name + "$' does not exist.");
            }
            return sheet;
        }

        public override object ExecuteScalar() { throw new NotSupportedException(); }
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { throw new NotSupportedException(); }
    }
}
