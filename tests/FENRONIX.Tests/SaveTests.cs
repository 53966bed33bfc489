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
        // Job 7: SaveData_Click hands the Data list to ExcelHelper.DataTableToExcel(table, "", path).
        [Fact]
        public void DataListIsSavedAsXlsWithColumnNamesThenRecords()
        {
            var table = new DataTable();
            table.Columns.Add("Number");
            table.Columns.Add("DataName");
            table.Columns.Add("PowerValue");
            table.Rows.Add("1", "fiber-A", "-12.34");
            table.Rows.Add("2", "fiber-B", "-20.50");
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xls");
            try
            {
                ExcelHelper.DataTableToExcel(table, "", path);

                using (var fs = File.OpenRead(path))
                {
                    var sheet = new HSSFWorkbook(fs).GetSheetAt(0);
                    Assert.Equal(2, sheet.LastRowNum);
                    Assert.Equal("Number", sheet.GetRow(0).GetCell(0).StringCellValue);
                    Assert.Equal("PowerValue", sheet.GetRow(0).GetCell(2).StringCellValue);
                    Assert.Equal("fiber-A", sheet.GetRow(1).GetCell(1).StringCellValue);
                    Assert.Equal("-20.50", sheet.GetRow(2).GetCell(2).StringCellValue);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        static string ReadNode(string path, string node)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            XmlNode xn = doc.SelectSingleNode(node);
            return xn == null ? null : xn.InnerText;
        }

        // Job 20: SaveUserSet writes each setting with XmlHelper.Updata into Config.xml.
        [Fact]
        public void SettingsAreSavedIntoACopyOfTheShippedConfig()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.Copy("Config.xml", path, true);

                XmlHelper.Updata(path, "Setting/UserOperator", "Li Wei");
                XmlHelper.Updata(path, "Setting/Language", "2");

                Assert.Equal("Li Wei", ReadNode(path, "Setting/UserOperator"));
                Assert.Equal("2", ReadNode(path, "Setting/Language"));
                Assert.Equal(ReadNode("Config.xml", "Setting/UserFilePath"), ReadNode(path, "Setting/UserFilePath"));

                string before = File.ReadAllText(path);
                XmlHelper.Updata(path, "Setting/NoSuchNode", "x");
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
