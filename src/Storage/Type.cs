namespace Campaign.Storage;

/// <summary>
/// Target of the `using Type = Campaign.Storage.Type;` aliases.
/// </summary>
public enum Type
{
}
