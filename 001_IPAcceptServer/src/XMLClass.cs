using System.IO;
using System.Xml;

namespace IP_AcceptServer
{
    /// <summary>
    /// Reads and updates the child elements of the root of an XML file such as parameter.xml
    /// (root "Parameter", one element per setting, one ServerPort element per listen address).
    /// </summary>
    public static class XMLClass
    {
        /// <summary>
        /// 读取root下第一个key节点的值, 没有该节点时返回""
        /// </summary>
        public static string Read(string path, string root, string key)
        {
            XmlNode node = Load(path).SelectSingleNode(root + "/" + key);
            if (node == null)
            {
                return "";
            }
            return node.InnerText;
        }

        /// <summary>
        /// 读取root下所有key节点的值
        /// </summary>
        public static string[] ReadALL(string path, string root, string key)
        {
            XmlNodeList nodelist = Load(path).SelectNodes(root + "/" + key);
            string[] values = new string[nodelist.Count];
            for (int i = 0; i < nodelist.Count; i++)
            {
                values[i] = nodelist[i].InnerText;
            }
            return values;
        }

        /// <summary>
        /// 修改root下第一个key节点的值并保存; 文件不存在时什么也不做
        /// </summary>
        public static void Update(string path, string root, string key, string value)
        {
            if (!File.Exists(path))
            {
                return;
            }
            XmlDocument xmlDoc = Load(path);
            XmlNode node = xmlDoc.SelectSingleNode(root + "/" + key);
            if (node != null)
            {
                node.InnerText = value;
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    xmlDoc.Save(fs);
                }
            }
        }

        private static XmlDocument Load(string path)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                xmlDoc.Load(fs);
            }
            return xmlDoc;
        }
    }
}
