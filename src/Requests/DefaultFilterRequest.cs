/*
 * Extends the base filter predicate with a status condition picked from the Status string, joined
 * via And.
 */
using System.Linq.Expressions;

using Brostech;

namespace DorleTor.Requests;

public class DefaultFilterRequest<TEntity> : EmptyFilterRequest<TEntity> where TEntity : Entities.BaseEntity
{
    public string Status { get; set; }

    public override async Task<Expression<Func<TEntity, bool>>> ToExpression(IServiceProvider provider)
    {
        var exp = await base.ToExpression(provider);

        // Any other Status, including null, gives a match-all predicate, so the base filter alone
        // applies; "none-active" keeps every entity not stored as ACTIVE.
        Expression<Func<TEntity, bool>> statusExp = Status switch
        {
            "active" => x => x.Status == "ACTIVE",
            "inactive" => x => x.Status == "INACTIVE",
            "terminate" => x => x.Status == "TERMINATED",
            "none-active" => x => x.Status != "ACTIVE",
            _ => x => true
        };

        return exp.And(statusExp);
    }

}
