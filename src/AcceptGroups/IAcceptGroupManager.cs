/*
 * Declares a public interface with no members, so implementing it requires nothing.
 */
namespace Campaign.Management.AcceptGroups;

public interface IAcceptGroupManager
{
}
