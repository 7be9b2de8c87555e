namespace Valnovik.Common;

/// <summary>What a Valnovik program is called; its identity for the shell and its named kernel objects.</summary>
public sealed class ProductInfo
{
    public string Name { get; }
    public string AppUserModelId => "Valnovik." + Name;

    /// <summary>The version and its resources are what the program states about itself; only the name is read here.</summary>
    public ProductInfo(string name, string versionResource, string repo, string version, string parentResource) => Name = name;
}
