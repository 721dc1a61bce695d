using System.IO;

namespace Cyravo.CymeVo.Properties
{
    /// <summary>
    /// Reads the files embedded in the assembly.
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// The event templates of EventsDef.xml.
        /// </summary>
        internal static string EventsDef
        {
            get
            {
                using (StreamReader reader = new StreamReader(typeof(Resources).Assembly.GetManifestResourceStream("Cyravo.CymeVo.Properties.EventsDef.xml")))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
