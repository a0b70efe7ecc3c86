// Stand-in for Unity.Collections: the allocator kind that a message writer is made with.
namespace Unity.Collections;

public enum Allocator { Temp, Persistent }
