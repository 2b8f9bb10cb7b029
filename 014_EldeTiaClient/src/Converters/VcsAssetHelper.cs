using System.Collections.Concurrent;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace EldeTia.Client.Converters;

/// <summary>
/// Loads an image asset by its avares URI, once per URI.
/// </summary>
public static class VcsAssetHelper
{
    private static readonly ConcurrentDictionary<string, Bitmap> Cache = new();

    public static Bitmap LoadAsset(string uri) =>
        Cache.GetOrAdd(uri, u => new Bitmap(AssetLoader.Open(new Uri(u))));
}
