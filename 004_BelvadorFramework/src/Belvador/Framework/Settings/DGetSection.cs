/*
 * Delegate type returning a named section's tokenized lines, the same signature as
 * ISections.GetSection.
 */
using System.Collections.Generic;

namespace Belvador.Framework.Settings
{
    internal delegate List<string[]> DGetSection(string sectionName);
}
