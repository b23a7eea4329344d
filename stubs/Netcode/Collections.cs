// Stand-in for Unity.Collections: the allocator kinds that buffers are created with.
namespace Unity.Collections;
public enum Allocator { Temp, TempJob, Persistent }
