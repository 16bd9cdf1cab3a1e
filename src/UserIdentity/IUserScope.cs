namespace Campaign.Management.UserIdentity;

/// <summary>
/// The name of the user the current request runs for.
/// </summary>
public interface IUserScope
{
    string? UserName { get; set; }
}
