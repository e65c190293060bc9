/*
 * Tests ExcelReaderWriter import and export by building .xlsx workbooks with NPOI in freshly named
 * temp files, calling the library and reading the results back with NPOI. The import test checks
 * sheet order, column types inferred from cell contents, and DBNull for blank cells. The export
 * test checks renamed sheets and headers, typed cells, quoting, and the replacement of an existing
 * workbook. The failure test checks that errors and empty input leave no new rows or files behind.
 */
using System;
using System.Data;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using SFMS_Reconciliation;
using Xunit;

namespace SFMS_Reconciliation.Tests
{
    /// <summary>
    /// Import and export through ExcelReaderWriter, on .xlsx files read and written with NPOI.
    /// </summary>
    public class ExcelReaderWriterTests
    {
        /// <summary>
        /// {0} stays unformatted here, and each test passes the file name separately.
        /// </summary>
        private const string ConnectionString =
            "Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};Extended Properties=\"Excel 12.0 Xml;HDR=YES\"";

        /// <summary>
        /// A new GUID per call keeps tests from sharing files, and the .xlsx extension makes the
        /// workbook open in the XSSF format rather than the .xls one.
        /// </summary>
        private static string TempFile()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        }

        private static void Save(IWorkbook workbook, string fileName)
        {
            using (FileStream stream = File.Create(fileName))
            {
                workbook.Write(stream);
            }
        }

        private static IWorkbook Load(string fileName)
        {
            using (FileStream stream = File.OpenRead(fileName))
            {
                return new XSSFWorkbook(stream);
            }
        }

        /// <summary>
        /// The smallest export payload: one string column A with one row "x", so the written sheet
        /// has a header row and a data row, and its LastRowNum is 1.
        /// </summary>
        private static DataSet OneSheet(string name)
        {
            DataSet dataSet = new DataSet();
            DataTable table = dataSet.Tables.Add(name);
            table.Columns.Add("A");
            table.Rows.Add("x");
            return dataSet;
        }

        [Fact]
        public void ImportReadsEverySheet()
        {
            string fileName = TempFile();
            IWorkbook workbook = new XSSFWorkbook();
            ICellStyle dateStyle = workbook.CreateCellStyle();
            dateStyle.DataFormat = workbook.CreateDataFormat().GetFormat("yyyy-mm-dd");
            ISheet people = workbook.CreateSheet("People");
            IRow header = people.CreateRow(0);
            header.CreateCell(0).SetCellValue("Name");
            header.CreateCell(1).SetCellValue("Age");
            header.CreateCell(2).SetCellValue("Born");
            header.CreateCell(3).SetCellValue("Note");
            IRow row = people.CreateRow(1);
            row.CreateCell(0).SetCellValue("Ann");
            row.CreateCell(1).SetCellValue(30.5);
            // The date style makes this numeric cell count as a date; without it, Born would be
            // inferred as double.
            row.CreateCell(2).SetCellValue(new DateTime(1990, 4, 2));
            row.GetCell(2).CellStyle = dateStyle;
            row = people.CreateRow(2);
            row.CreateCell(0).SetCellValue("Bob");
            // Age mixes 30.5 and 41, both plain numbers, so the column is expected as double and
            // 41 comes back as 41.0.
            row.CreateCell(1).SetCellValue(41);
            row.CreateCell(3).SetCellValue("late");
            // A sheet with only a header row still becomes a table, with one column named Code.
            workbook.CreateSheet("Other").CreateRow(0).CreateCell(0).SetCellValue("Code");
            Save(workbook, fileName);

            DataSet dataSet = ExcelReaderWriter.ImportFromExcel(ConnectionString, fileName);

            Assert.Equal(2, dataSet.Tables.Count);
            DataTable table = dataSet.Tables[0];
            Assert.Equal("People", table.TableName);
            Assert.Equal("Other", dataSet.Tables[1].TableName);
            Assert.Equal(new[] { typeof(string), typeof(double), typeof(DateTime), typeof(string) },
                new[] { table.Columns[0].DataType, table.Columns[1].DataType, table.Columns[2].DataType, table.Columns[3].DataType });
            Assert.Equal("Age", table.Columns[1].ColumnName);
            Assert.Equal(2, table.Rows.Count);
            // Blank cells, such as Ann's Note and Bob's Born, are expected as DBNull rather than
            // empty strings.
            Assert.Equal(new object[] { "Ann", 30.5, new DateTime(1990, 4, 2), DBNull.Value }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "Bob", 41.0, DBNull.Value, "late" }, table.Rows[1].ItemArray);
            Assert.Equal("Code", dataSet.Tables[1].Columns[0].ColumnName);
        }

        [Fact]
        public void ExportWritesEveryTable()
        {
            string fileName = TempFile();
            IWorkbook old = new XSSFWorkbook();
            // The Old sheet must be gone afterwards, because deleteExistFile is true.
            old.CreateSheet("Old").CreateRow(0).CreateCell(0).SetCellValue("A");
            Save(old, fileName);
            DataSet dataSet = OneSheet("Second");
            DataTable table = dataSet.Tables.Add("First");
            // This property overrides the sheet name, and spaces turn into underscores: My Sheet
            // becomes My_Sheet, and the caption Full Name becomes the header Full_Name.
            table.ExtendedProperties[ExcelReaderWriter.TABLE_NAME_PROPERTY] = "My Sheet";
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name").Caption = "Full Name";
            table.Columns.Add("When", typeof(DateTime));
            table.Columns.Add("Note");
            // The apostrophe and comma test value quoting, and the DBNull in Note must leave its
            // cell blank.
            table.Rows.Add(7, "O'Brien, Pat", new DateTime(2024, 5, 6, 7, 8, 9), DBNull.Value);
            // Nulls in the int and DateTime columns must produce no cell at all, as asserted
            // below.
            table.Rows.Add(null, "Kim", null, null);

            ExcelReaderWriter.ExportToExcel(dataSet, ConnectionString, fileName, true);

            IWorkbook workbook = Load(fileName);
            Assert.Null(workbook.GetSheet("Old"));
            Assert.Equal("x", workbook.GetSheet("Second").GetRow(1).GetCell(0).StringCellValue);
            ISheet sheet = workbook.GetSheet("My_Sheet");
            Assert.Equal("Full_Name", sheet.GetRow(0).GetCell(1).StringCellValue);
            IRow row = sheet.GetRow(1);
            // Id is typed int, so it must be written as a numeric cell, not as text.
            Assert.Equal(CellType.Numeric, row.GetCell(0).CellType);
            Assert.Equal(7, row.GetCell(0).NumericCellValue);
            Assert.Equal("O'Brien, Pat", row.GetCell(1).StringCellValue);
            Assert.True(DateUtil.IsCellDateFormatted(row.GetCell(2)));
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), row.GetCell(2).DateCellValue);
            Assert.True(row.GetCell(3) == null || row.GetCell(3).CellType == CellType.Blank);
            row = sheet.GetRow(2);
            Assert.Equal("Kim", row.GetCell(1).StringCellValue);
            Assert.Null(row.GetCell(0));
            Assert.Null(row.GetCell(2));
        }

        [Fact]
        public void FailuresWriteNothing()
        {
            // Without deleteExistFile, a sheet that is already there fails at CREATE TABLE.
            string fileName = TempFile();
            ExcelReaderWriter.ExportToExcel(OneSheet("Sheet"), ConnectionString, fileName, true);
            Assert.ThrowsAny<Exception>(() => ExcelReaderWriter.ExportToExcel(OneSheet("Sheet"), ConnectionString, fileName, false));
            // LastRowNum still being 1 shows the failed second export added no row.
            Assert.Equal(1, Load(fileName).GetSheet("Sheet").LastRowNum);

            string emptyFile = TempFile();
            // An empty DataSet must not create a file.
            ExcelReaderWriter.ExportToExcel(new DataSet(), ConnectionString, emptyFile, true);
            Assert.False(File.Exists(emptyFile));

            Assert.Throws<FileNotFoundException>(() => ExcelReaderWriter.ImportFromExcel(ConnectionString, TempFile()));
        }
    }
}
