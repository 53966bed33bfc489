/*
 * Checks the two ways data leaves the program: DataTable rows written as an .xls workbook by
 * ExcelHelper, and nodes rewritten in an XML config by XmlHelper. Each test works on a temporary
 * file, reads it back with NPOI or XmlDocument, and deletes it in a finally block. The shipped
 * Config.xml in the working directory is only read or copied, never written.
 */
using System.Data;
using System.IO;
using System.Xml;
using GALVAVO;
using NPOI.HSSF.UserModel;
using Xunit;

namespace FENRONIX.Tests
{
    public class SaveTests
    {
        static NPOI.SS.UserModel.ISheet SaveAndOpen(DataTable table, string header)
        {
            // A random name keeps concurrent runs apart, and the .xls extension matches the HSSF
            // (binary Excel) reader below.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xls");
            try
            {
                ExcelHelper.DataTableToExcel(table, header, path);
                using (var fs = File.OpenRead(path))
                    return new HSSFWorkbook(fs).GetSheetAt(0);
            }
            finally
            {
                File.Delete(path);
            }
        }

        // SaveData_Click hands the Data list to ExcelHelper.DataTableToExcel(table, "", path).
        [Fact]
        public void DataListIsSavedAsXlsWithColumnNamesThenRecords()
        {
            var table = new DataTable();
            table.Columns.Add("Number");
            table.Columns.Add("DataName");
            table.Columns.Add("PowerValue");
            table.Rows.Add("1", "fiber-A", "-12.34");
            table.Rows.Add("2", "fiber-B", "-20.50");

            var sheet = SaveAndOpen(table, "");
            // LastRowNum is zero-based, so 2 means the column-name row plus two records. Cells
            // come back as strings because the columns hold text.
            Assert.Equal(2, sheet.LastRowNum);
            Assert.Equal("Number", sheet.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal("PowerValue", sheet.GetRow(0).GetCell(2).StringCellValue);
            Assert.Equal("fiber-A", sheet.GetRow(1).GetCell(1).StringCellValue);
            Assert.Equal("-20.50", sheet.GetRow(2).GetCell(2).StringCellValue);

            // A title keeps its own row above the column names.
            sheet = SaveAndOpen(table, "Records");
            Assert.Equal("Records", sheet.GetRow(0).GetCell(0).StringCellValue);
            Assert.Equal("Number", sheet.GetRow(1).GetCell(0).StringCellValue);
            Assert.Equal("fiber-B", sheet.GetRow(3).GetCell(1).StringCellValue);

            // Thousands of records stay within the xls limit of cell styles.
            for (int i = 3; i <= 2500; i++)
                table.Rows.Add(i.ToString(), "fiber", "-1.00");
            // The 2 rows plus 2498 added rows give 2500 records under the name row at index 0, so
            // the last index is 2500.
            Assert.Equal(2500, SaveAndOpen(table, "").LastRowNum);
        }

        static string ReadNode(string path, string node)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            XmlNode xn = doc.SelectSingleNode(node);
            // A missing node gives null rather than throwing.
            return xn == null ? null : xn.InnerText;
        }

        // SaveUserSet writes each setting with XmlHelper.Updata into Config.xml.
        [Fact]
        public void SettingsAreSavedIntoACopyOfTheShippedConfig()
        {
            string path = Path.GetTempFileName();
            try
            {
                // Working on a copy keeps the shipped file unchanged for the other tests.
                File.Copy("Config.xml", path, true);

                XmlHelper.Updata(path, "Setting/UserOperator", "Li Wei");
                XmlHelper.Updata(path, "Setting/Language", "2");

                Assert.Equal("Li Wei", ReadNode(path, "Setting/UserOperator"));
                Assert.Equal("2", ReadNode(path, "Setting/Language"));
                // A node that was not updated must survive the rewrite unchanged.
                Assert.Equal(ReadNode("Config.xml", "Setting/UserFilePath"), ReadNode(path, "Setting/UserFilePath"));

                // The key/value/info form finds its element past a comment.
                File.WriteAllText(path, "<Setting><!-- ports --><add key=\"Port\" value=\"COM1\" /></Setting>");
                // Sets the value attribute of the add element whose key is Port under Setting.
                XmlHelper.Updata(path, "Setting", "Port", "COM3", "meter port");
                Assert.Equal("COM3", ((XmlElement) XmlHelper.Loadpath(path).SelectSingleNode("Setting/add")).GetAttribute("value"));
                Assert.Throws<FileNotFoundException>(() => XmlHelper.Updata(path + ".missing", "Setting", "Port", "COM3", ""));

                string before = File.ReadAllText(path);
                XmlHelper.Updata(path, "Setting/NoSuchNode", "x");
                // Updating a node that does not exist leaves the file text exactly as it was, byte
                // for byte.
                Assert.Equal(before, File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        // LoadXmlDoc reads these nodes at start, and Language through Convert.ToInt32.
        [Fact]
        public void ShippedConfigHoldsEveryNodeTheStartReads()
        {
            foreach (var name in new[] { "CompanyName", "UserCompany", "UserDeviceType", "UserSetDeviceSerialNumber",
                         "UserOperator", "UserRemarks", "UserFilePath" })
                Assert.NotNull(ReadNode("Config.xml", "Setting/" + name));
            Assert.Equal(0, System.Convert.ToInt32(ReadNode("Config.xml", "Setting/Language")));
        }
    }
}
