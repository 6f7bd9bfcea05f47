/*
 * Contract for any source that produces an AuthResult asynchronously and accepts cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Fuse.Core.Accounts;

public interface IAuthProvider
{
    Task<AuthResult> GetAuthAsync(CancellationToken cancellation);
}
