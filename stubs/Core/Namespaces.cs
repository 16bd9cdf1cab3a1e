// Stands in for namespaces of the maker's framework that src imports without using a type from them;
// a namespace of another assembly is only visible while it holds a type.
namespace Core.Contracts.Http.Converters
{
    internal static class NamespaceMarker;
}

namespace Core.Contracts.Pagination
{
    internal static class NamespaceMarker;
}

namespace Core.Contracts.Exceptions.Codes
{
    internal static class NamespaceMarker;
}

namespace Core.Contracts.Exceptions.Factory
{
    internal static class NamespaceMarker;
}

namespace Core.Contracts.Exceptions.Types
{
    internal static class NamespaceMarker;
}

namespace Core.Exceptions.Http
{
    internal static class NamespaceMarker;
}

namespace Core.Storage.EntityFrameworkCore.Http.Sieves
{
    internal static class NamespaceMarker;
}

namespace Core.Storage.EntityFrameworkCore.Http.QueryExtensions
{
    internal static class NamespaceMarker;
}
