using System.Data;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.SS.Util;//RegionUtil,CellRangeAddress等都在这个命名空间类

using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;


using NPOI.XSSF.UserModel;
using NPOI.XWPF.UserModel;



namespace GALVAVO
{
    public class ExcelHelper
    {
        #region DataTableToExcel
        public static void DataTableToExcel(DataTable dtSource, string strHeaderText, string strFileName)
        {
            using (MemoryStream stream = NPOIHelper.DataTableToExcel(dtSource, strHeaderText, "xls", true))
            {
                using (FileStream fs = new FileStream(strFileName, FileMode.Create, FileAccess.Write))
                {
                    byte[] data = stream.ToArray();
                    fs.Write(data, 0, data.Length);
                    fs.Flush();
                }
            }
        }

        public static void DataTableToExcel(DataTable dtSource, string strFileName)
        {
            
            //dataTable 放入xls表中
            NPOIHelper.DataTableToExcelFunc(dtSource, "", strFileName);
        }
        #endregion
    }
}
