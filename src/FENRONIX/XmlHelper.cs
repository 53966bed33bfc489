/*
 * Reads and writes values in XML config files by XPath. Every method loads the file from disk
 * afresh, so no document is kept between calls, and each update saves the whole file back. The two
 * readers catch errors, show them in a message box and return an empty string. The two Updata
 * methods let exceptions reach the caller.
 */
using System;
using System.Xml;
using System.Windows;
using System.Xml.XPath;

namespace FENRONIX
{
    internal class XmlHelper
    {
        /// <summary>
        /// 取属性值，支持类型：
        /// 
        ///     <config>
        ///     <Traction_LeftComm Name="COM1"></Traction_LeftComm>
        ///     </config>
        ///     
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="node">节点：/config/Traction_LeftComm</param>
        /// <param name="attribute">Name</param>
        /// <returns>COM1</returns>
        public static string GetAttributeValue(string path, string node, string attribute )
        {
            string attributeValue = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver stops the document from fetching external resources, such as a
                // DTD, while it loads.
                doc.XmlResolver = null;
                doc.Load(path);
                XmlNode xmlnode = doc.SelectSingleNode(node);

                if (xmlnode != null && xmlnode.Attributes != null)
                {
                    // An empty attribute name falls back to the node's trimmed text. A named
                    // attribute that is missing gives null, and the resulting exception ends in
                    // the catch below with an empty result.
                    if (attribute.Equals(""))
                        attributeValue = xmlnode.InnerText.Trim();
                    else
                        attributeValue = xmlnode.Attributes[attribute].Value;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return attributeValue;
        }




        /// <summary>
        /// 取配置值
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="node">节点("/Config/IpPort")</param>
        /// <returns>返回</returns>
        /// 
        public static string GetValue(string path,string node)
        {
            string attributeValue = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(path);

                // SelectSingleNode takes the first match only, so for "/Config/IpPort" the trimmed
                // text of the first IpPort element is returned.
                XmlNode xmlnode = doc.SelectSingleNode(node);

                if (xmlnode != null)
                {
                    attributeValue = xmlnode.InnerText.Trim();
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return attributeValue;
        }



        /// <summary>
        ///  修改节点值
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="node">节点</param>
        /// <param name="value">值</param>
        public static void Updata(string path, string node, string value)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);

            XmlNode xn = doc.SelectSingleNode(node);
            // A path that matches nothing leaves the file untouched and unsaved.
            if (xn == null)
                return;
            xn.InnerText = value;
            doc.Save(path);
        }



        /// <summary>
        ///  修改属性值
        ///  注：不支持空间换行
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="node">节点 ：次选项无效("/Config")</param>
        /// <param name="key">键： "Traction_Flag"</param>
        /// <param name="value">值：false</param>
        /// <param name="info">描述：牵引工装方向首次入站是否开启(true开启/false关闭)</param>
        /// 
        /// 
        /// 
        public static void Updata(string path, string node, string key ,string value,string info)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(path);

                XmlNode xn = doc.SelectSingleNode(node);
                if (xn != null)
                {
                    // Only element children are checked. Each one whose key attribute equals key
                    // gets its value and info attributes rewritten, and the file is saved after
                    // every match, so all elements with a duplicate key are updated.
                    foreach (XmlNode xnf in xn.ChildNodes)
                    {

                        XmlElement xe = xnf as XmlElement;//将子节点类型转换为XmlElement类型,注释与文本节点为null

                        if (xe != null && xe.GetAttribute("key") == key)//如果属性为key的值,进入if
                        {
                            xe.SetAttribute("key" , key);//修改key属性
                            xe.SetAttribute("value", value); //修改value属性  值
                            xe.SetAttribute("info" , info); //修改info属性   描述
                            doc.Save(path);//保存修改
                        }
                    }
                }

            }
            catch
            {
                // Rethrowing keeps the original stack trace, so load, XPath and save errors reach
                // the caller unchanged.
                throw;
            }

        }





        /// <summary>
        /// Returns the loaded document without reading any node, for callers that query it
        /// themselves.
        /// </summary>
        public static XmlDocument Loadpath(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            return doc;
        }

    }
}
