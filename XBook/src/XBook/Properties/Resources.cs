using System.Resources;

namespace XBook.Properties
{
    /// <summary>
    /// Resources.resx 的强类型访问
    /// </summary>
    internal class Resources
    {
        private static readonly ResourceManager resourceMan = new ResourceManager("XBook.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// 注册为扩展 "db" 的脚本 (window.websql)
        /// </summary>
        internal static string db
        {
            get { return resourceMan.GetString("db"); }
        }
    }
}
