using Allanex.Client;
using Allanex.Client.Protocols;
using Allanex.Indexing.Index;

using static Allanex.Client.LibTools;

namespace Shell
{
    public sealed partial class LibrarySetupWindow
    {
        /// <summary>
        /// The computer entry is indexed by the local provider; every other entry's label is the
        /// ID of its provider.
        /// </summary>
        private static string ProviderIdOf(string label)
        {
            return label == "Unsortierte Dateien" ? AllanexProvider.ProviderID : label;
        }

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
                indexProvider = IndexTools.GetProvider(ProviderIdOf(labelState.label)) as Provider;
            }
        }

        private sealed partial class LibSetupJob
        {
            public void LoadProvider()
            {
                indexProvider = IndexTools.GetProvider(ProviderIdOf(labelState.label)) as Provider;
            }
        }
    }
}
