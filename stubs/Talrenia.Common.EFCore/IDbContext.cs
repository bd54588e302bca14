// Stand-in for the maker's unpublished Talrenia.Common.EFCore library: the context contract the
// library's data interface extends. An EF Core DbContext fulfils it as it is.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Talrenia.Common.EFCore
{
    public interface IDbContext : IDisposable
    {
        int SaveChanges();
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }
}
