/*
 * Wraps XmlDocument with a remembered file name and XPath helpers. Documents are loaded with no
 * XML resolver, so external resources are not fetched.
 */
using System;
using System.Xml;

namespace AutoUpdate
{
    //xml操作类
    public class XmlFiles : XmlDocument
    {
        private string _xmlFileName;
        public string XmlFileName
        {
            get
            {
                return _xmlFileName;
            }
            set
            {
                _xmlFileName = value;
            }
        }
        public XmlFiles()
        {
            this.XmlResolver = null;
        }
        //加载XML文档
        public XmlFiles(string xmlFile)
        {
            try
            {
                this.XmlResolver = null;
                this.XmlFileName = xmlFile;
                // Load failures propagate to the caller.
                this.Load(xmlFile);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //查找结点
        public XmlNode FindNode(string xPath)
        {
            // Returns null when no node matches.
            return this.SelectSingleNode(xPath);
        }

        //取得指定节点值
        public string GetNodeValue(string xPath)
        {
            string str = string.Empty;
            try
            {
                // A path with no match throws here and the exception is passed on.
                str = this.SelectSingleNode(xPath).InnerText;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return str;
        }
        public XmlNodeList GetNodeList(string xPath)
        {
            // Returns the child nodes of the first match; a path with no match throws.
            return this.SelectSingleNode(xPath).ChildNodes;
        }

    }
}
