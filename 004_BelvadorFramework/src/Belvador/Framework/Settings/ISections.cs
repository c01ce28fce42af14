using System.Collections.Generic;

namespace Belvador.Framework.Settings
{
    /// <summary>
    /// The sections of a sample sheet, each a list of tokenized lines.
    /// </summary>
    public interface ISections
    {
        /// <summary>
        /// Returns null for a section the sheet does not have.
        /// </summary>
        List<string[]> GetSection(string sectionName);
    }
}
