/*
 * Returns the service's update expression as is; subclasses override ToExpression to add field
 * changes to it.
 */
using DorleTor.Services.Abstractions;

namespace DorleTor.Requests;

public class EmptyActionRequest<T> where T : Entities.BaseEntity
{
    public virtual IUpdateExpression<T> ToExpression(IBaseService<T> service)
    {
        return service.CreateUpdateExpression();
    }
    
}
