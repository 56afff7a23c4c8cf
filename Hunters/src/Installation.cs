/*
 * Pairs a release with the name of the versions subfolder it was installed into.
 */
namespace Hunters;

public record Installation(string Directory, Release Release);
