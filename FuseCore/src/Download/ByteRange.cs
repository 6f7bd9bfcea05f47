namespace Fuse.Core.Download;

/// <summary>字节范围（起始偏移 + 长度）。</summary>
public readonly record struct ByteRange(long Offset, long Length);
