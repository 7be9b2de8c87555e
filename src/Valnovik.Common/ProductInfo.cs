namespace Valnovik.Common;

/// <summary>What a Valnovik program is called and where its version comes from.</summary>
public sealed class ProductInfo
{
    public string Name { get; }
    public string VersionResource { get; }
    public string Repo { get; }
    public string Version { get; }
    public string ParentResource { get; }

    /// <summary>The program's identity for the shell and for its named kernel objects.</summary>
    public string AppUserModelId => "Valnovik." + Name;

    public ProductInfo(string name, string versionResource, string repo, string version, string parentResource)
    {
        Name = name;
        VersionResource = versionResource;
        Repo = repo;
        Version = version;
        ParentResource = parentResource;
    }
}
