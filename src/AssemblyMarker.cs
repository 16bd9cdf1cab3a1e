/*
 * Declares an empty sealed record with no members or behavior.
 */
namespace Campaign.Management;

public sealed record AssemblyMarker;
