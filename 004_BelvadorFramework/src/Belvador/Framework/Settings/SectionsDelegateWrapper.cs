/*
 * Adapts a DGetSection delegate to ISections by invoking it on every GetSection call without
 * caching, so any side effects in the delegate run on each request.
 */
using System.Collections.Generic;

namespace Belvador.Framework.Settings
{
    internal class SectionsDelegateWrapper : ISections
    {
        private readonly DGetSection _getSection;

        public SectionsDelegateWrapper(DGetSection getSection)
        {
            _getSection = getSection;
        }

        public List<string[]> GetSection(string sectionName)
        {
            return _getSection(sectionName);
        }
    }
}
