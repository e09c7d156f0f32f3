/*
 * Builds a MongoDB sort definition fluently; each call appends a key after the earlier ones, so
 * the first call sets the primary order.
 */
using System;
using System.Linq.Expressions;
using DorleTor.Entities;
using DorleTor.Services.Abstractions;
using MongoDB.Driver;

namespace DorleTor.Services
{
	internal class MongoSortExpression<T> : ISortExpression<T> where T : BaseEntity
	{
		/// <summary>
		/// Stays null until the first Ascending or Descending call, and callers then add no sort
		/// stage.
		/// </summary>
		private SortDefinition<T> _definition;

		public ISortExpression<T> Ascending(Expression<Func<T, object>> field)
		{
			if (_definition == null)
			{
				_definition = Builders<T>.Sort.Ascending(field);
				return this;
			}

			_definition = _definition.Ascending(field);
			return this;
		}

		public ISortExpression<T> Descending(Expression<Func<T, object>> field)
		{
			if (_definition == null)
			{
				_definition = Builders<T>.Sort.Descending(field);
				return this;
			}

			_definition = _definition.Descending(field);
			return this;
		}

		public SortDefinition<T> GetSortDefinition() => _definition;
	}
}
