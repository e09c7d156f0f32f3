using FluentValidation;

namespace DorleTor.Requests;

public class EmptyFilterRequestRecordValidation<T> : AbstractValidator<EmptyFilterRequest<T>> where T : Entities.BaseEntity
{
    public EmptyFilterRequestRecordValidation()
    {
        // Text must be non-empty, with FluentValidation's own message, which may not be blank.
        RuleFor(x => x.Text).NotEmpty();
    }
}
