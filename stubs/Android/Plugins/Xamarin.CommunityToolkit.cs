// Stand-in for Xamarin.CommunityToolkit: the app imports three of its namespaces but calls nothing in them;
// the head's generated initializer calls XCT.Init().
namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        // Makes the toolkit's assembly load with the app (all that the real Init does).
        internal static bool IsInitialized { get; private set; }

        public static void Init() => IsInitialized = true;
    }
}

// Namespaces the app imports (`using`) without using anything from them.
namespace Xamarin.CommunityToolkit.Extensions { internal static class NamespaceImportedByTheApp { } }
namespace Xamarin.CommunityToolkit.UI.Views.Options { internal static class NamespaceImportedByTheApp { } }
namespace Xamarin.CommunityToolkit.Effects { internal static class NamespaceImportedByTheApp { } }
