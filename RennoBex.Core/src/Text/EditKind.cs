/*
 * Tags each edit step as kept, deleted or inserted, stored in one byte.
 */
namespace RennoBex.Core.Text;

public enum EditKind : byte { Equal, Delete, Insert }
