// Stands in for the maker's framework Core.Extensions string helpers: ToGuid gives the same Guid for the same string.
using System.Security.Cryptography;
using System.Text;

namespace Core.Extensions;

public static class StringExtensions
{
    public static Guid ToGuid(this string value) => new(MD5.HashData(Encoding.UTF8.GetBytes(value)));
}
