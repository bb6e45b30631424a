namespace PocketCart;

/// <summary>
/// Guid must stay fixed across releases so BepInEx dependencies keep matching.
/// Guid and Version identify this plugin. The last two are other plugins' IDs.
/// </summary>
internal static class PluginInfo
{
    internal const string Guid = "com.sybelio.pocket_cart";
    internal const string Name = "Pocket Cart";
    internal const string Version = "2.2.0";
    internal const string ReplacedGuid = "someauthor.repo.pocketdimensioncart";
    internal const string LateJoinGuid = "repolatejoin.unified";
}
