/*
 * Holds a user name for the current scope. Once a non-blank name is stored, any later assignment
 * throws, while a blank value can still be overwritten.
 */
using System;

namespace Campaign.Management.UserIdentity;

public class UserAmbientScope : IUserScope
{
    private string? _userName;

    public string? UserName
    {
        get => _userName;

        set
        {
            if (!string.IsNullOrWhiteSpace(_userName))
            {
                throw new InvalidOperationException("userIdentity already set");
            }

            _userName = value;
        }
    }
}
