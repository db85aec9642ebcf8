/*
 * Groups one change set of value, tree and resource edits, each keeping its path and prior state.
 */
namespace V40;

record ValueEdit(string Path, string Name, Value Before, Value After);
record TreeEdit(string Path, Tree Before, Tree After);
record ResourceEdit(string Path, string Action, ResourceAuthority Before, FilePin? Payload);

record Mutation(ValueEdit[] Values, TreeEdit[] Trees, ResourceEdit[] Resources, bool Quiescent);
