/*
 * Reads entities from a MongoDB collection through an aggregation pipeline and returns them as the
 * view type, which derives from the entity. Each public read resolves a sort, falling back to
 * CreateSortExpression, and requires it to be a MongoSortExpression. It then builds a
 * match-then-sort pipeline with CreateEntityAggregate and reshapes it with ConvertToViewAggregate
 * before running it. Subclasses can override those two protected methods to change the pipeline
 * for every read at once.
 */
using System.Linq.Expressions;
using DorleTor.Entities;
using System.Runtime.CompilerServices;
using Brostech;
using Brostech.Exceptions;
using DorleTor.Services.Abstractions;
using MongoDB.Driver;

namespace DorleTor.Services
{
	public abstract class MongoService<TEntity, TView> : MongoService<TEntity>, IBaseService<TEntity, TView> where TEntity : BaseEntity where TView : TEntity
	{
		protected MongoService(IServiceProvider provider) : base(provider)
		{
		}

		public async Task<TView> GetViewByIdOrCode(string value, CancellationToken cancellation = default)
		{
			// A null or empty key returns null without querying the database.
			if (string.IsNullOrEmpty(value)) return null;

			// No sort can be passed here, so the default sort decides which document is returned
			// when several match, since only the first is kept.
			if (CreateSortExpression() is not MongoSortExpression<TEntity> sort)
				throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);

			IAggregateFluent<TEntity> mappings = CreateEntityAggregate(GetFilterExpression(value), sort.GetSortDefinition());
			return await ConvertToViewAggregate(mappings).FirstOrDefaultAsync(cancellation);
		}

		public async Task<List<TView>> GetViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, CancellationToken cancellation = default)
		{
			if (sort == null)
				sort = CreateSortExpression();

			if (sort is not MongoSortExpression<TEntity> mongoSort)
				throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);

			IAggregateFluent<TEntity> mappings = CreateEntityAggregate(filter, mongoSort.GetSortDefinition());
			return await ConvertToViewAggregate(mappings).ToListAsync(cancellation);
		}

		/// <summary>
		/// Builds the same pipeline as GetViewByExpression but yields results lazily; as an async
		/// iterator, the sort check and query run only when enumeration starts, not when the method
		/// is called.
		/// </summary>
		public async IAsyncEnumerable<TView> GetAsyncViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, [EnumeratorCancellation] CancellationToken cancellation = default)
		{
			if (sort == null)
				sort = CreateSortExpression();

			if (sort is not MongoSortExpression<TEntity> mongoSort)
				throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);

			IAggregateFluent<TEntity> mappings = CreateEntityAggregate(filter, mongoSort.GetSortDefinition());
			// The cursor streams results batch by batch, so the full result set is never held in
			// memory; it is disposed however the enumeration ends.
			using IAsyncCursor<TView> cursor = await ConvertToViewAggregate(mappings).ToCursorAsync(cancellation);
			while (await cursor.MoveNextAsync(cancellation))
				foreach (TView model in cursor.Current)
					yield return model;
		}

		public async Task<FetchResult<TView>> SearchViewPagingByExpression(int page, int quantity, string text, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, CancellationToken cancellation = default)
		{
			if (sort == null)
				sort = CreateSortExpression();

			if (sort is not MongoSortExpression<TEntity> mongoSort)
				throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);

			// The search text is normalized, with diacritics removed and whitespace trimmed,
			// before matching; when nothing remains, only the given filter applies.
			text = text.Or(string.Empty).RemoveDiacritics(true).NormalizeString().Trim();
			if (!string.IsNullOrEmpty(text))
				filter = filter.And(x => x.Code.StartsWith(text) || x.Text.Contains(text));

			IAggregateFluent<TEntity> mappings = CreateEntityAggregate(filter, mongoSort.GetSortDefinition());

			FetchResult<TView> result = new FetchResult<TView>();
			// The count runs on the filtered pipeline before skip and limit, so it is the total
			// across all pages; when nothing matches, no count document comes back, hence the
			// fallback to 0.
			result.Count = (await mappings.Count().FirstOrDefaultAsync(cancellation))?.Count ?? 0;
			// Pages are 1-based: page 3 with quantity 20 skips 40 and takes 20, while page 0 or 1
			// skips nothing; a quantity of zero or less takes 10.
			result.Models = await ConvertToViewAggregate(mappings.Skip(Math.Max(0, page - 1) * quantity).Limit(quantity > 0 ? quantity : 10)).ToListAsync(cancellation);

			return result;
		}

		public async Task<FetchResult<TView>> GetViewPagingByExpression(int page, int quantity, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, CancellationToken cancellation = default)
		{
			if (sort == null)
				sort = CreateSortExpression();

			if (sort is not MongoSortExpression<TEntity> mongoSort)
				throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);

			IAggregateFluent<TEntity> mappings = CreateEntityAggregate(filter, mongoSort.GetSortDefinition());

			FetchResult<TView> result = new FetchResult<TView>();
			result.Count = (await mappings.Count().FirstOrDefaultAsync(cancellation))?.Count ?? 0;
			result.Models = await ConvertToViewAggregate(mappings.Skip(Math.Max(0, page - 1) * quantity).Limit(quantity > 0 ? quantity : 10)).ToListAsync(cancellation);

			return result;
		}

		public async Task<TView> GetSingleViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, int position = 1, CancellationToken cancellation = default)
		{
			if (sort == null)
				sort = CreateSortExpression();

			if (sort is not MongoSortExpression<TEntity> mongoSort)
				throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);

			// position is 1-based: the default 1 skips nothing, and 3 skips two documents to
			// return the third in sort order.
			IAggregateFluent<TEntity> mappings = CreateEntityAggregate(filter, mongoSort.GetSortDefinition()).Skip(position - 1);
			return await ConvertToViewAggregate(mappings).FirstOrDefaultAsync(cancellation);
		}

		#region Protected methods

		#region Protected methods - Queryable

		/// <summary>
		/// Match comes before Sort so that only filtered documents are sorted; either stage is left
		/// out when its definition is null, for example when a sort expression never had a field
		/// added.
		/// </summary>
		protected virtual IAggregateFluent<TEntity> CreateEntityAggregate(FilterDefinition<TEntity> filter = null, SortDefinition<TEntity> sort = null)
		{
			// AllowDiskUse lets the server write large sort stages to temporary files instead of
			// failing at its memory limit.
			IAggregateFluent<TEntity> mappings = GetCollection().Aggregate(new AggregateOptions { AllowDiskUse = true });
			if (filter != null)
				mappings = mappings.Match(filter);

			if (sort != null)
				mappings = mappings.Sort(sort);

			return mappings;
		}

		/// <summary>
		/// As&lt;TView&gt; only changes the type that results are deserialized into and adds no
		/// stage, so views carry only stored entity fields unless an override adds stages.
		/// </summary>
		protected virtual IAggregateFluent<TView> ConvertToViewAggregate(IAggregateFluent<TEntity> mappings) => mappings.As<TView>();

		#endregion

		#endregion
	}
}
