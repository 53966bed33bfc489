/*
 * Writes DataTable contents to .xls workbooks with NPOI in two ways. ExportExcelByTemple opens a
 * template and fills its first sheet from a given row, calling GetWorkBook, GetSheet, WriteData
 * and SaveData in that order; any failure is shown in a message box. DataTableToExcel builds a new
 * workbook with a title row, bold column headers, widths sized to the content and cells typed by
 * column type. It returns the workbook as a stream or writes it to a file. The remaining helpers
 * address single cells by strings such as "B3" or merge ranges.
 */
using NPOI.HSSF.UserModel;
using NPOI.HPSF;
using NPOI.POIFS.FileSystem;
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;

namespace GALVAVO
{
    internal class ExcelHelper
    {
        #region 导出表格

        /// <summary>
        /// 导出 一定要注意版本的升级：我导出原始文件为.xls格式，自动生成的文件后缀为.cls
        /// </summary>
        /// <param name="dtSource"></param>
        /// <param name="strFileName"></param>
        /// <param name="templetPath"></param>
        /// <param name="rowHeight"></param>
        /// <param name="startRow"></param>
        public static void ExportExcelByTemple(DataTable dtSource, string strFileName, string templetPath, int rowHeight, int startRow)
        {
            try
            {
                // The template is only read; the filled copy goes to strFileName, so the template
                // file stays as it was.
                HSSFWorkbook workbook = GetWorkBook(templetPath);
                HSSFSheet sheet = GetSheet(workbook);
                WriteData(workbook, sheet, dtSource, rowHeight, startRow);
                SaveData(workbook, strFileName);
            }
            catch (Exception e)
            {
                // Errors from any step end here, including a value WriteData cannot turn into a
                // number, and then nothing is saved.
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// 写值
        /// </summary>
        /// <param name="cellPos">位置</param>
        /// <param name="sheet">sheet</param>
        /// <param name="value">值</param>
        public static void SetCellValue(string cellPos, NPOI.SS.UserModel.ISheet sheet, string value)
        {
            // cellPos is one column letter followed by a 1-based row number: "B3" gives column 'B'
            // - 65 = 1 and row index 2. Columns past Z cannot be written this way, and the row and
            // cell are expected to exist already, as in a template.
            if (string.IsNullOrEmpty(cellPos))
                return;
            char col = Convert.ToChar(cellPos.Substring(0, 1));
            int row = Convert.ToInt32(cellPos.Substring(1));
            int intCol = col - 65;
            sheet.GetRow(row - 1).GetCell(intCol).SetCellValue(value);
        }

        /// <summary>
        /// 字体颜色
        /// </summary>
        /// <param name="cellPos">位置</param>
        /// <param name="workbook">工作区</param>
        /// <param name="sheet"></param>
        /// <param name="color">颜色 红15-绿17</param>
        public static void SetCellFontColor(string cellPos, NPOI.HSSF.UserModel.HSSFWorkbook workbook, NPOI.SS.UserModel.ISheet sheet, short color)
        {
            if (string.IsNullOrEmpty(cellPos))
                return;
            char col = Convert.ToChar(cellPos.Substring(0, 1));
            int row = Convert.ToInt32(cellPos.Substring(1));

            int intCol = col - 65;
            NPOI.SS.UserModel.ICell cellObj = sheet.GetRow(row - 1).GetCell(intCol);
            // A new style is created on each call and then set through cellObj.CellStyle, so cells
            // that shared the old style keep their look. The new style also centres the cell.
            cellObj.CellStyle = workbook.CreateCellStyle();
            NPOI.SS.UserModel.ICellStyle cellStyle = cellObj.CellStyle;
            NPOI.SS.UserModel.IFont cellFont = workbook.CreateFont();
            cellFont.Color = color;
            cellFont.FontName = "Times New Roman";
            cellFont.FontHeightInPoints = 11;
            cellStyle.SetFont(cellFont);
            cellStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;
            cellStyle.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Center;
        }

        /// <summary>
        /// excel位置
        /// </summary>
        /// <param name="cell">位置</param>
        /// <returns></returns>
        private System.Collections.Generic.List<int> GetCellPos(string cell)
        {
            // Returns the zero-based column and the row number as written, not minus one as
            // SetCellValue uses: "C10" gives {2, 10}.
            char col = Convert.ToChar(cell.Substring(0, 1));
            int row = Convert.ToInt32(cell.Substring(1));

            int intCol = col - 65;

            var Pos = new System.Collections.Generic.List<int>() { intCol, row };

            return Pos;
        }


        public static HSSFWorkbook GetWorkBook(string templetPath)
        {
            // The constructor reads the whole workbook, so the file can close when the using block
            // ends.
            using (FileStream fs = new FileStream(templetPath, FileMode.Open, FileAccess.Read))
                return new HSSFWorkbook(fs);
        }

        private static HSSFSheet GetSheet(HSSFWorkbook workbook)
        {
            // Only the first sheet of the template is filled.
            return (HSSFSheet)workbook.GetSheetAt(0);
        }

        private static void WriteData(HSSFWorkbook workbook, HSSFSheet sheet, DataTable dtSource, int rowHeight, int startRow)
        {
            HSSFRow dataRow = new HSSFRow();

            // One centred style is created once and shared by every data cell, rather than one
            // style per cell.
            NPOI.SS.UserModel.ICellStyle cellStyle = workbook.CreateCellStyle();
            cellStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;
            cellStyle.VerticalAlignment = NPOI.SS.UserModel.VerticalAlignment.Center;
            for (int i = 0; i < dtSource.Rows.Count; i++)
            {
                // startRow is 1-based: with startRow 3 the first data row goes to index 2, which
                // is Excel's row 3.
                dataRow = (HSSFRow)sheet.CreateRow(i + startRow - 1);  //加一行
                // Row height is set in twentieths of a point, so rowHeight 15 gives 300.
                dataRow.Height = (short)(rowHeight * 20);//设置行高
                for (int j = 0; j < dtSource.Columns.Count; j++)
                {
                    NPOI.SS.UserModel.ICell newCell = dataRow.CreateCell(j);
                    newCell.CellStyle = cellStyle;

                    object rowValue = dtSource.Rows[i][j];

                    if (j == 0 || j == 5)
                        newCell.SetCellValue(rowValue.ToString());
                    else if (rowValue.ToString() != "N/A")
                        newCell.SetCellValue(Convert.ToDouble(rowValue));
                    else
                        newCell.SetCellValue(rowValue.ToString());
                }
            }
        }

        public static void SaveData(HSSFWorkbook workbook, string strFileName)
        {
            // FileMode.Create replaces an existing file of the same name.
            using (FileStream fs = new FileStream(strFileName, FileMode.Create, FileAccess.ReadWrite))
            {
                workbook.Write(fs);
                fs.Close();
                fs.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// DataTable导出到Excel文件
        /// </summary>
        /// <param name="dtSource">源DataTable</param>
        /// <param name="strHeaderText">表格标题文本</param>
        /// <param name="strFileName">保存位置</param>
        public static void DataTableToExcel(DataTable dtSource, string strHeaderText, string strFileName)
        {
            // The workbook is built fully in memory first, and the file is only created once that
            // succeeds.
            using (MemoryStream ms = DataTableToExcel(dtSource, strHeaderText))
            {
                using (FileStream fs = new FileStream(strFileName, FileMode.Create, FileAccess.ReadWrite))
                {
                    byte[] data = ms.ToArray();
                    fs.Write(data, 0, data.Length);
                    fs.Flush();
                }
            }
        }


        /// <summary>
        /// DataTable导出到Excel的MemoryStream
        /// </summary>
        /// <param name="dtSource">源DataTable</param>
        /// <param name="strHeaderText">表格标题文本</param>
        public static MemoryStream DataTableToExcel(DataTable dtSource, string strHeaderText)
        {
            HSSFWorkbook workbook = new HSSFWorkbook();
            // Starts with one sheet; more sheets are added only when the rows pass the per-sheet
            // limit below.
            HSSFSheet sheet = (HSSFSheet)workbook.CreateSheet();

            #region 右击文件 属性信息
            {
                // These are the document properties shown in the file's properties dialog, filled
                // with fixed texts and the current time.
                DocumentSummaryInformation dsi = PropertySetFactory.CreateDocumentSummaryInformation();
                dsi.Company = "NPOI";
                workbook.DocumentSummaryInformation = dsi;

                SummaryInformation si = PropertySetFactory.CreateSummaryInformation();
                si.Author = "文件作者信息";                 //填加xls文件作者信息
                si.ApplicationName = "创建程序信息";               //填加xls文件创建程序信息
                si.LastAuthor = "最后保存者信息";               //填加xls文件最后保存者信息
                si.Comments = "作者信息";                  //填加xls文件作者信息
                si.Title = "标题信息";                     //填加xls文件标题信息
                si.Subject = "主题信息";                   //填加文件主题信息
                si.CreateDateTime = DateTime.Now;
                workbook.SummaryInformation = si;
            }
            #endregion


            HSSFCellStyle dateStyle = (HSSFCellStyle)workbook.CreateCellStyle();
            HSSFDataFormat format = (HSSFDataFormat)workbook.CreateDataFormat();
            // Used only for DateTime columns, so dates display as year-month-day.
            dateStyle.DataFormat = format.GetFormat("yyyy-mm-dd");

            //取得列宽
            int[] arrColWidth = new int[dtSource.Columns.Count];
            // Widths are measured as byte counts in code page 936, starting from the header names
            // and raised by any longer cell text.
            foreach (DataColumn item in dtSource.Columns)
                arrColWidth[item.Ordinal] = System.Text.Encoding.GetEncoding(936).GetBytes(item.ColumnName).Length;

            for (int i = 0; i < dtSource.Rows.Count; i++)
            {
                for (int j = 0; j < dtSource.Columns.Count; j++)
                {
                    int intTemp = System.Text.Encoding.GetEncoding(936).GetBytes(dtSource.Rows[i][j].ToString()).Length;
                    if (intTemp > arrColWidth[j])
                        arrColWidth[j] = intTemp;
                }
            }

            HSSFCellStyle contentStyle = (HSSFCellStyle)workbook.CreateCellStyle();
            contentStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;
            HSSFFont contentFont = (HSSFFont)workbook.CreateFont();
            contentFont.FontHeightInPoints = 11;
            contentFont.FontName = "Times New Roman";

            contentStyle.SetFont(contentFont);

            int rowIndex = 0;
            foreach (DataRow row in dtSource.Rows)
            {
                #region 新建表，填充表头，填充列头，样式

                // A new sheet is started at row 65535 to stay inside the .xls limit of 65536 rows;
                // each new sheet repeats the title and column headers.
                if (rowIndex == 65535 || rowIndex == 0)
                {
                    if (rowIndex != 0)
                        sheet = (HSSFSheet)workbook.CreateSheet();

                    #region 表头及样式
                    {
                        HSSFRow headerRow = (HSSFRow)sheet.CreateRow(0);
                        headerRow.HeightInPoints = 25;
                        headerRow.CreateCell(0).SetCellValue(strHeaderText);

                        HSSFCellStyle headStyle = (HSSFCellStyle)workbook.CreateCellStyle();
                        HSSFFont font = (HSSFFont)workbook.CreateFont();
                        font.FontHeightInPoints = 20;
                        font.Boldweight = 700;
                        font.FontName = "Times New Roman";
                        headStyle.SetFont(font);

                        headerRow.GetCell(0).CellStyle = headStyle;
                    }
                    #endregion


                    #region 列头及样式
                    {
                        // With an empty title the column headers also use row 0, and data starts
                        // at row 1 instead of 2.
                        HSSFRow headerRow = (HSSFRow)sheet.CreateRow(string.IsNullOrEmpty(strHeaderText) ? 0 : 1);
                        HSSFCellStyle headStyle = (HSSFCellStyle)workbook.CreateCellStyle();
                        headStyle.Alignment = NPOI.SS.UserModel.HorizontalAlignment.Center;
                        HSSFFont font = (HSSFFont)workbook.CreateFont();
                        font.FontHeightInPoints = 11;
                        font.Boldweight = 700;
                        font.FontName = "Times New Roman";
                        headStyle.SetFont(font);

                        foreach (DataColumn column in dtSource.Columns)
                        {
                            headerRow.CreateCell(column.Ordinal).SetCellValue(column.ColumnName);
                            headerRow.GetCell(column.Ordinal).CellStyle = headStyle;

                            //设置列宽
                            sheet.SetColumnWidth(column.Ordinal, (arrColWidth[column.Ordinal] + 4) * 256);
                        }
                    }
                    #endregion

                    rowIndex = string.IsNullOrEmpty(strHeaderText) ? 1 : 2;
                }
                #endregion


                #region 填充内容
                HSSFRow dataRow = (HSSFRow)sheet.CreateRow(rowIndex);

                foreach (DataColumn column in dtSource.Columns)
                {
                    HSSFCell newCell = (HSSFCell)dataRow.CreateCell(column.Ordinal);
                    dataRow.GetCell(column.Ordinal).CellStyle = contentStyle;

                    string drValue = row[column].ToString();

                    // The cell type follows the column's declared type. A value that fails to
                    // parse is written as the parse default: 0 for numbers, false for booleans and
                    // DateTime.MinValue for dates. Types not listed get empty text.
                    switch (column.DataType.ToString())
                    {
                        case "System.String"://字符串类型
                            newCell.SetCellValue(drValue);
                            break;
                        case "System.DateTime"://日期类型
                            DateTime dateV;
                            DateTime.TryParse(drValue, out dateV);
                            newCell.SetCellValue(dateV);

                            // The date style replaces contentStyle here, so date cells lose the
                            // centred Times New Roman look.
                            newCell.CellStyle = dateStyle;//格式化显示

                            break;
                        case "System.Boolean"://布尔型
                            bool boolV = false;
                            bool.TryParse(drValue, out boolV);
                            newCell.SetCellValue(boolV);
                            break;
                        case "System.Int16"://整型
                        case "System.Int32":
                        case "System.Int64":
                        case "System.Byte":
                            long intV = 0;
                            long.TryParse(drValue, out intV);
                            newCell.SetCellValue(intV);
                            break;
                        case "System.Decimal"://浮点型
                        case "System.Double":
                            double doubV = 0;
                            double.TryParse(drValue, out doubV);
                            newCell.SetCellValue(doubV);
                            break;
                        case "System.DBNull"://空值处理
                            newCell.SetCellValue("");
                            break;
                        default:
                            newCell.SetCellValue("");
                            break;
                    }

                }

                rowIndex++;
                #endregion
            }
            MemoryStream ms = new MemoryStream();
            workbook.Write(ms);
            ms.Flush();
            // Rewinding lets a caller read the returned stream from its start.
            ms.Position = 0;

            return ms;
        }

        /// <summary>
        /// excel合并单元格
        /// </summary>
        /// <param name="sheet"></param>
        /// <param name="rowstart">开始 行</param>
        /// <param name="rowend">结束 行</param>
        /// <param name="colstart">开始 列</param>
        /// <param name="colend">结束列</param>
        static public void SetCellRangeAddress(NPOI.SS.UserModel.ISheet sheet, int rowstart, int rowend, int colstart, int colend)
        {
            // Row and column indexes are zero-based and inclusive at both ends, so (0, 0, 0, 3)
            // merges A1 to D1.
            NPOI.SS.Util.CellRangeAddress cellRangeAddress = new NPOI.SS.Util.CellRangeAddress(rowstart, rowend, colstart, colend);
            sheet.AddMergedRegion(cellRangeAddress);
        }

    }
}
