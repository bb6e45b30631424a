namespace PocketCart;

/// <summary>
/// Guid and Version identify this plugin. The last two are other plugins' IDs.
/// </summary>
internal static class PluginInfo
{
    internal const string Guid = "com.sybelio.pocket_cart";
    internal const string Name = "Pocket Cart";
    internal const string Version = "2.0.0";
    internal const string ReplacedGuid = "othermaker.repo.pocketdimensioncart";
    internal const string LateJoinGuid = "repolatejoin.unified";
}
