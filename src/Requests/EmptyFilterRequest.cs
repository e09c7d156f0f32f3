/*
 * Base filter request whose default predicate matches every entity; subclasses override
 * ToExpression and build on this result.
 */
using System.Linq.Expressions;

namespace DorleTor.Requests;

public class EmptyFilterRequest<TEntity> where TEntity : Entities.BaseEntity
{
    public string Text { get; set; }

    public virtual async Task<Expression<Func<TEntity, bool>>> ToExpression(IServiceProvider provider)
    {
        await Task.CompletedTask;
        return x => true;
    }
}
