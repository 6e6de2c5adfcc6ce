namespace Eltador.ViewModels.Assets;

/// <summary>
/// Lightweight summary read by the head-only parser; IsEltadorAsset is true when the JSON carried
/// a non-zero Revision.
/// </summary>
public class AssetDefinitionHead
{

    public string Name { get; }
    public string CategoryReference { get; }
    public string[] Tags { get; }
    public bool IsEltadorAsset { get; }

    public AssetDefinitionHead(string name, string category, string[] tags, bool isEltadorAsset)
    {
        Name = name;
        CategoryReference = category;
        Tags = tags;
        IsEltadorAsset = isEltadorAsset;
    }
}
