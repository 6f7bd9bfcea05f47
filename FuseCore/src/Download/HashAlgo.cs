/*
 * Enumerates three SHA hash variants: SHA-1, SHA-256 and SHA-512.
 */
namespace Fuse.Core.Download;

public enum HashAlgo
{
    Sha1,
    Sha256,
    Sha512,
}
