using FluentValidation;

namespace DorleTor.Requests;

public class EmptyFilterRequestRecordValidation<T> : AbstractValidator<EmptyFilterRequest<T>> where T : Entities.BaseEntity
{
    public EmptyFilterRequestRecordValidation()
    {
        // Text must be non-empty; the error message is left blank.
        RuleFor(x => x.Text).NotEmpty().WithMessage("");
    }
}
