// Part of a stand-in for Unity's engine, written for IxraTia from what its code calls. It is not Unity.
// Unity.Collections: the allocator kinds that buffers are made with.
namespace Unity.Collections
{
    /// <summary>How long a native buffer lives; the stand-in's buffers are managed memory whatever is asked.</summary>
    public enum Allocator { Temp }
}
