/*
 * A generic base for MVC controllers that exposes POST endpoints to list active records, page
 * through views with a filter, look one up by id or code, and create, update, delete, publish or
 * unpublish records, handing storage to an IBaseService resolved from the service provider. Each
 * write action runs in a fixed order: an optional CanUpdateAsync gate, optional FluentValidation
 * validation, building the update expression, the service call, a type-specific Post hook, and
 * finally PostExecuteAsync. Derived controllers change behaviour by overriding the virtual hooks
 * and sort rather than the endpoints. Every endpoint catches all exceptions and answers 500 with
 * the exception message.
 */
using Brostech.Controllers;
using Brostech.Models;

using FluentValidation;
using FluentValidation.Results;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

using DorleTor.Entities;
using DorleTor.Requests;
using DorleTor.Services.Abstractions;

using Swashbuckle.AspNetCore.Annotations;

using System.Linq.Expressions;

namespace DorleTor.Controllers
{
    /// <summary>
    /// TView must derive from TEntity, so view objects from the service can stand wherever an
    /// entity is expected.
    /// </summary>
    public abstract class BaseController<TEntity, TView, TFilter, TAction>(IServiceProvider provider) : BrostechController
        where TEntity : BaseEntity
        where TView : TEntity
        where TFilter : EmptyFilterRequest<TEntity>
        where TAction : EmptyActionRequest<TEntity>
    {
        /// <summary>
        /// Kept so that optional validators can be looked up on each request and so that
        /// filter.ToExpression can resolve what it needs.
        /// </summary>
        private readonly IServiceProvider _provider = provider;
        /// <summary>
        /// Resolved once, when the controller is built; GetRequiredService throws if no
        /// IBaseService is registered for this entity and view pair, so the controller cannot be
        /// created without one.
        /// </summary>
        private readonly IBaseService<TEntity, TView> _service = provider.GetRequiredService<IBaseService<TEntity, TView>>();


        [HttpPost]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerOperation(summary: "Danh sách tất cả bản ghi")]
        public virtual async Task<ActionResult<IEnumerable<TEntity>>> GetSelectizeAsync(CancellationToken cancellation)
        {
            try {
                // Records are ordered by Name ascending.
                var orders = _service.CreateSortExpression().Ascending(x => x.Name);
                // Only records whose Status is "ACTIVE" are returned; PrepareActionDefinition
                // passes "ACTIVE" to SetOnInsert for the Status field when records are created.
                Expression<Func<TEntity, bool>> filter = x => x.Status == "ACTIVE";

                var entities = await _service.GetByExpression(filter, orders, cancellation);

                return Ok(entities);

            } catch (Exception ex)
            {
                // The 500 body is the plain exception message, not a MessageResponse.
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }


        /// <summary>
        /// The int constraints mean that two segments which are not both integers do not match this
        /// route, and a single segment goes to GetByCodeAsync instead.
        /// </summary>
        [HttpPost("{page:int}/{quantity:int}")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        [SwaggerOperation(summary: "Tìm kiếm bản ghi theo phân trang")]
        public virtual async Task<ActionResult<FetchResult<TView>>> GetByPageAndQuantityAsync(int page, int quantity, [FromBody] TFilter filter, CancellationToken cancellation)
        {
            try
            {
                // GetService returns null when no validator is registered, and in that case
                // validation is skipped.
                var validator = _provider.GetService<IValidator<TFilter>>();
                if (validator != null)
                {
                    var validationResult = await validator.ValidateAsync(filter, cancellation);
                    if (!validationResult.IsValid)
                    {
                        return ToBadRequest(validationResult);
                    }
                }
                // The query string is passed so that overrides can read sort options; the default
                // GetSort ignores it.
                var orders = GetSort(Request.Query);
                var expression = await filter.ToExpression(_provider);
                // A null Text is replaced by an empty string before it reaches the service.
                var result = await _service.SearchViewPagingByExpression(page, quantity, filter.Text ?? string.Empty, expression, orders, cancellation);

                return Ok(result);
            } catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Literal routes such as "create" take precedence in ASP.NET Core routing over this
        /// parameter route, so those words reach their own actions.
        /// </summary>
        [HttpPost("{idOrCode}")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        [SwaggerOperation(summary: "Tìm kiếm bản ghi theo mã")]
        public virtual async Task<ActionResult<TView>> GetByCodeAsync(string idOrCode, CancellationToken cancellation)
        {
            try
            {
                var findItem = await _service.GetViewByIdOrCode(idOrCode, cancellation);
                // A null result from the service becomes 404 with a MessageResponse.
                if (findItem is null)
                {
                    return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
                }

                return Ok(findItem);
            } catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }

        [HttpPost("create")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        [SwaggerOperation(summary: "Thêm mới bản ghi")]
        public virtual async Task<ActionResult<TEntity>> CreateAsync([FromBody] TAction request, CancellationToken cancellation)
        {
            try
            {
                var validator = _provider.GetService<IValidator<TAction>>();
                if (validator != null)
                {
                    // Only rules in the "create" rule set run; rules that sit outside any rule set
                    // are not included.
                    var validationResult = await validator.ValidateAsync(request, options => options.IncludeRuleSets("create"), cancellation);
                    if (!validationResult.IsValid)
                    {
                        return ToBadRequest(validationResult);
                    }
                }

                // The ObjectId call sits inside an expression tree, so it runs whenever the
                // service evaluates or translates the filter, not on this line; a freshly
                // generated ObjectId is unique, so the filter matches no stored Id.
                Expression<Func<TEntity, bool>> filter = x => x.Id == MongoDB.Bson.ObjectId.GenerateNewId().ToString();
                // GetAction must run first: PrepareActionDefinition extends the definition it
                // returns.
                var definition = await GetAction(request);
                var action = await PrepareActionDefinition(request, definition);

                var result = await _service.CreateAsync(filter, action, cancellation);

                // The record is already stored by this point, so an exception from a hook still
                // returns 500 even though the create happened.
                await PostCreateAsync(result, cancellation);

                // The command name, the stored record's code and the raw request are passed on.
                await PostExecuteAsync("create", result.Code, request);

                return Ok(result);
            } catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }

        [HttpPost("update/{idOrCode}")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        [SwaggerOperation(summary: "Cập nhật bản ghi")]
        public virtual async Task<IActionResult> UpdateAsync([FromRoute] string idOrCode, [FromBody] TAction request, CancellationToken cancellation)
        {
            try
            {
                // The gate runs before validation, so a record that is refused gets a 400 without
                // its request being validated.
                var canUpdate = await CanUpdateAsync(idOrCode, cancellation);
                if(!canUpdate)
                {
                    return BadRequest(new MessageResponse { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });
                }

                var validator = _provider.GetService<IValidator<TAction>>();
                if (validator != null)
                {
                    var validationResult = await validator.ValidateAsync(request, options => options.IncludeRuleSets("update"), cancellation);
                    if (!validationResult.IsValid)
                    {
                        return ToBadRequest(validationResult);
                    }
                }

                // The service decides how idOrCode is matched, as an id or as a code.
                var filter = _service.GetFilterExpression(idOrCode);
                var definition = await GetAction(request);
                var action = await PrepareActionDefinition(request, definition);

                var result = await _service.UpdateAsync(filter, action, cancellation);

                // A null result here means nothing matched and gives 404; a refusal from
                // CanUpdateAsync gives 400 instead.
                if (result is null)
                {
                    return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
                }

                await PostUpdateAsync(result, cancellation);

                await PostExecuteAsync("update", result.Code, request);

                // Unlike create, a successful update returns 200 with no body.
                return Ok();
            }
            catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }

        [HttpPost("delete/{idOrCode}")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        [SwaggerOperation(summary: "Xóa bản ghi")]
        public virtual async Task<ActionResult<TEntity>> DeleteAsync([FromRoute] string idOrCode, CancellationToken cancellation)
        {
            try
            {
                // Delete uses the same CanUpdateAsync gate and the same refusal message as update.
                var canUpdate = await CanUpdateAsync(idOrCode, cancellation);
                if (!canUpdate)
                {
                    return BadRequest(new MessageResponse { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });
                }

                var filter = _service.GetFilterExpression(idOrCode);
                // The result is the record that was removed, or null when none matched.
                var result = await _service.FindOneDelete(filter, cancellation);

                if (result is null)
                {
                    return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
                }

                await PostDeleteAsync(result, cancellation);

                // No request value exists for a delete, so only the command and code are passed.
                await PostExecuteAsync("delete", result.Code);

                return Ok(new MessageResponse { Message = "Xóa bản ghi thành công" });
            }
            catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }

        [HttpPost("published/{idOrCode}")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        [SwaggerOperation(summary: "Xuất bản bản ghi")]
        public virtual async Task<ActionResult<TEntity>> PublishedAsync(string idOrCode, CancellationToken cancellation)
        {
            try
            {
                var canUpdate = await CanUpdateAsync(idOrCode, cancellation);
                if (!canUpdate)
                {
                    return BadRequest(new MessageResponse { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });
                }
                // The service applies the publish change directly from idOrCode; no request body
                // or validator is involved.
                var result = await _service.Published(idOrCode, cancellation);

                if (result is null)
                {
                    return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
                }

                // Publishing counts as an update, so the update hook runs.
                await PostUpdateAsync(result, cancellation);

                await PostExecuteAsync("published", result.Code);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }

        [HttpPost("unpublished/{idOrCode}")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        [SwaggerOperation(summary: "Hủy xuất bản bản ghi")]
        public virtual async Task<ActionResult<TEntity>> UnpublishedAsync(string idOrCode, CancellationToken cancellation)
        {
            try
            {
                var canUpdate = await CanUpdateAsync(idOrCode, cancellation);
                if (!canUpdate)
                {
                    return BadRequest(new MessageResponse { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });
                }
                // Mirrors PublishedAsync, with "unpublished" as the command name passed on.
                var result = await _service.Unpublished(idOrCode, cancellation);

                if( result is null)
                {
                    return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
                }

                await PostUpdateAsync(result, cancellation);

                await PostExecuteAsync("unpublished", result.Code);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// This hook and the two below do nothing by default; each runs after its storage call has
        /// succeeded, with the record the service returned.
        /// </summary>
        protected virtual Task PostCreateAsync(TEntity entity, CancellationToken cancellation)
        {
            return Task.CompletedTask;
        }

        protected virtual Task PostUpdateAsync(TEntity entity, CancellationToken cancellation)
        {
            return Task.CompletedTask;
        }

        protected virtual Task PostDeleteAsync(TEntity entity, CancellationToken cancellation)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// command is one of "create", "update", "delete", "published" or "unpublished"; value is
        /// the request for create and update and null otherwise.
        /// </summary>
        protected virtual Task PostExecuteAsync(string command, string code, object? value = null)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// By default every record may be changed; overrides can refuse update, delete, publish and
        /// unpublish for a given idOrCode.
        /// </summary>
        protected virtual Task<bool> CanUpdateAsync(string idOrCode, CancellationToken cancellation)
        {
            return Task.FromResult(true);
        }

        protected virtual async Task<IUpdateExpression<TEntity>> PrepareActionDefinition(TAction model, IUpdateExpression<TEntity> definition)
        {
            // Keeps the method async even though the default does no asynchronous work.
            await Task.CompletedTask;
            // An override that does not call this base version has to pass the Status value to
            // SetOnInsert itself, otherwise new records lack the "ACTIVE" value that
            // GetSelectizeAsync filters on.
            return definition.SetOnInsert(x => x.Status, "ACTIVE");
        }

        protected virtual Task<IUpdateExpression<TEntity>> GetAction(TAction value)
        {
            // The request turns itself into an update expression, given the service.
            return Task.FromResult(value.ToExpression(_service));
        }

        /// <summary>
        /// The default ordering is Code ascending, and CreatedDate descending within equal codes;
        /// the query collection is not read.
        /// </summary>
        protected virtual ISortExpression<TEntity> GetSort(IQueryCollection queries)
        {
            return _service.CreateSortExpression()
                .Ascending(x => x.Code)
                .Descending(x => x.CreatedDate);
        }

        protected BadRequestObjectResult ToBadRequest(ValidationResult result)
        {
            // Every error message is joined into one string, for example errors "A" and "B" give
            // "A, B".
            var messages = string.Join(", ", result.Errors.Select(v => v.ErrorMessage));
            // An anonymous object with Message, Description and Details fields is returned, not a
            // MessageResponse.
            var response = new
            {
                Message = "400.00",
                Description = "Dữ liệu không hợp lệ. Vui lòng kiểm tra lại",
                Details = messages
            };

            return new BadRequestObjectResult(response);
        }
    }
}
