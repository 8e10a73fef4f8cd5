using Allanex.Client;
using Allanex.Indexing.Index;

using static Allanex.Client.LibTools;

namespace Shell
{
    public sealed partial class LibrarySetupWindow
    {
        private sealed partial class ProviderClosure
        {
            public bool MatchesLibrary(LibInfo libInfo)
            {
                return libInfo.LibName == ProviderName + owner.librarySuffix;
            }
        }

        private sealed partial class ToggleContext
        {
            public bool MatchesLibrary(LibInfo libInfo)
            {
                return libInfo.LibName == item.Label + owner.librarySuffix;
            }
        }

        private sealed partial class ProviderJob
        {
            public void LoadProvider()
            {
                indexProvider = IndexTools.GetProvider(labelState.label) as Provider;
            }
        }

        private sealed partial class LibSetupJob
        {
            public void LoadProvider()
            {
                indexProvider = IndexTools.GetProvider(labelState.label) as Provider;
            }
        }
    }
}
