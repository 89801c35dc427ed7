/*
 * Gives typed access to the assembly's embedded resource table through one shared ResourceManager.
 */
using System.Drawing;
using System.Resources;

namespace AutoUpdate.Properties
{
    /// <summary>
    /// Resources.resx 的强类型访问
    /// </summary>
    internal class Resources
    {
        private static readonly ResourceManager resourceMan = new ResourceManager("AutoUpdate.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap Aqua_Hour_Glass
        {
            // A missing entry gives null, while an entry that is not a Bitmap makes the cast
            // throw.
            get { return (Bitmap)resourceMan.GetObject("Aqua_Hour_Glass"); }
        }
    }
}
