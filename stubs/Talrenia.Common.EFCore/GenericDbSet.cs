// Stand-in for the maker's unpublished Talrenia.Common.EFCore library: a set typed by an interface
// over a real EF Core DbSet of a class that implements it. The static type is only IQueryable<T>,
// so LINQ and EF's async operators bind without ambiguity; the object behind it is also
// IAsyncEnumerable<T>, which EF's async operators need at run time.
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

namespace Talrenia.Common.EFCore
{
    public abstract class GenericDbSet<T> : IQueryable<T> where T : class
    {
        protected abstract IQueryable<T> Query { get; }

        public Type ElementType => typeof(T);
        public Expression Expression => Query.Expression;
        public IQueryProvider Provider => Query.Provider;
        public IEnumerator<T> GetEnumerator() => Query.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>A new, untracked entity of the mapped class.</summary>
        public abstract T New();
        public abstract void Add(T entity);
        public abstract void Remove(T entity);
    }

    public class GenericDbSet<T, TEntity> : GenericDbSet<T>, IAsyncEnumerable<T>
        where T : class
        where TEntity : class, T, new()
    {
        private readonly DbSet<TEntity> set;

        public GenericDbSet(DbSet<TEntity> set)
        {
            this.set = set;
        }

        protected override IQueryable<T> Query => set;

        public override T New() => new TEntity();
        public override void Add(T entity) => set.Add((TEntity)entity);
        public override void Remove(T entity) => set.Remove((TEntity)entity);

        public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
            => ((IAsyncEnumerable<TEntity>)set).GetAsyncEnumerator(cancellationToken);
    }
}
