/*
 * Generic base class that exposes the same set of POST endpoints for one entity type T: an
 * active-only list, paged search, lookup by id or code, create, update, delete, publish and
 * unpublish. Each action asks the IBaseService<T> resolved from the provider to do the storage
 * work, and the controller adds validation, 404 handling and hooks. Validators are optional: each
 * is looked up per request, and if none is registered the check is skipped. Writes run in a fixed
 * order: permission check (except create), validation, building the update definition through
 * GetAction then PrepareActionDefinition, the service call, the type-specific Post hook, then
 * PostExecuteAsync. Subclasses change behaviour by overriding the virtual hooks and builders
 * instead of the actions.
 */
using Brostech.Controllers;
using DorleTor.Entities;
using DorleTor.Requests;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Swashbuckle.AspNetCore.Annotations;
using DorleTor.Services.Abstractions;
using FluentValidation.Results;
using FluentValidation;
using Brostech;
using Brostech.Models;
using MongoDB.Bson;
using System.Linq.Expressions;

namespace DorleTor.Controllers
{
    /// <summary>
    /// T must derive from BaseEntity, so Id, Code, Name, Status and CreatedDate can be used in
    /// filters and sorts. The filter and action request types carry T, which lets them build
    /// expressions over the same entity.
    /// </summary>
    public abstract class BaseController<T, TFilter, TAction> : BrostechController
        where T : BaseEntity
        where TFilter : EmptyFilterRequest<T>
        where TAction : EmptyActionRequest<T>
    {
        /// <summary>
        /// Kept for the whole controller so validators and filter conversion can resolve their
        /// dependencies at request time, not only in the constructor.
        /// </summary>
        private IServiceProvider _provider;

        /// <summary>
        /// Resolved once in the constructor and shared by every action and by the default sort and
        /// update builders.
        /// </summary>
        private readonly IBaseService<T> _service;

        protected BaseController(IServiceProvider provider) : base()
        {
            _provider = provider;
            // GetRequiredService throws when no IBaseService<T> is registered, so a missing
            // registration fails when the controller is built, not partway through a request.
            _service = provider.GetRequiredService<IBaseService<T>>();
        }

        /// <summary>
        /// Danh sách tất cả bản ghi
        /// </summary>
        /// <param name="cancellation"></param>
        /// <returns></returns>
        [HttpPost]
        [SwaggerOperation("Danh sách tất cả bản ghi")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        public virtual async Task<ActionResult<IEnumerable<T>>> GetSelectizeAsync(CancellationToken cancellation)
        {
            // Sorts by Name ascending. There is no paging here, so every matching record is
            // returned in one response.
            var sort = _service.CreateSortExpression()
                .Ascending(x => x.Name);

            // Only records whose Status is exactly "ACTIVE" are listed. Because
            // PrepareActionDefinition sets that status on insert, newly created records appear
            // here unless an override changes it.
            var entities = await _service.GetByExpression(
                filter: x => x.Status == "ACTIVE",
                sort,
                cancellation);

            return Ok(entities);
        }

        /// <summary>
        /// Tìm kiếm bản ghi theo phân trang
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="cancellation"></param>
        /// <returns></returns>
        [HttpPost("{page:int}/{quantity:int}")]
        [SwaggerOperation("Tìm kiếm bản ghi theo phân trang")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        public virtual async Task<ActionResult<FetchResult<T>>> GetByPageAndQuantityAsync(
            int page, 
            int quantity, 
            [FromBody] TFilter filter, 
            CancellationToken cancellation)
        {
            // GetService returns null when no validator for TFilter is registered, and then the
            // filter is used without checks. No rule set is named, so the validator's default
            // selection of rules runs.
            var validator = _provider.GetService<IValidator<TFilter>>();
            if (validator != null)
            {
                var result = await validator.ValidateAsync(filter, cancellation);
                if (!result.IsValid)
                    return ToBadRequest(result);
            }

            // The filter turns itself into a query expression and is given the provider so it can
            // resolve whatever it needs to do that.
            var model = await filter.ToExpression(_provider);
            // Sort order comes from the overridable GetSort, so a subclass can read the query
            // string and change the ordering without rewriting this action.
            var sort = GetSort(Request.Query);

            // A null Text becomes an empty string, so the service always receives a string for the
            // text search.
            var entities = await _service.SearchPagingByExpression(
                page: page,
                quantity: quantity,
                text: filter.Text ?? string.Empty,
                filter: model,
                sort: sort,
                cancellation: cancellation
            );

            return Ok(entities);
        }

        /// <summary>
        /// Tìm kiếm bản ghi theo mã
        /// </summary>
        /// <param name="idOrCode"></param>
        /// <param name="cancellation"></param>
        /// <returns></returns>
        [HttpPost("{idOrCode}")]
        [SwaggerOperation("Tìm kiếm bản ghi theo mã")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        public virtual async Task<ActionResult<T>> GetByCodeAsync(string idOrCode, CancellationToken cancellation)
        {
            // The service decides whether the value is an id or a code. A null result becomes a
            // 404 with a message naming the value that was looked up.
            var entity = await _service.GetByIdOrCode(idOrCode, cancellation);

            if (entity == null)
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });

            return Ok(entity);
        }

        /// <summary>
        /// Thêm mới bản ghi
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellation"></param>
        /// <returns></returns>
        [HttpPost("create")]
        [SwaggerOperation("Thêm mới bản ghi")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        public virtual async Task<ActionResult<T>> CreateAsync([FromBody] TAction request, CancellationToken cancellation)
        {
            // Optional validator for the action request. Create selects the "create" rule set and
            // update selects the "update" one, so the same request type can be checked differently
            // for each operation.
            var validator = _provider.GetService<IValidator<TAction>>();
            if (validator != null)
            {
                var result = await validator.ValidateAsync(request, options => { options.IncludeRuleSets("create"); }, cancellation);
                if (!result.IsValid)
                    return ToBadRequest(result);
            }

            // GenerateNewId is called inside the lambda, so it becomes part of the expression tree
            // and is not a value captured here. When and how it is evaluated depends on how the
            // service translates the filter.
            Expression<Func<T, bool>> filter = x => x.Id == ObjectId.GenerateNewId().ToString();

            // GetAction builds the base update definition from the request body.
            // PrepareActionDefinition then adds to it, so the order of these two calls matters.
            var model = await GetAction(request);
            var definition = await PrepareActionDefinition(request, model);

            // Takes the filter and the definition built above. The returned entity supplies the
            // Code that is passed to the hooks below.
            var entity = await _service.CreateAsync(filter, definition, cancellation);

            // The type-specific hook runs first, then the generic PostExecuteAsync receives the
            // command name "create" and the original request as its value.
            await PostCreateAsync(entity, cancellation);
            await PostExecuteAsync("create", entity.Code, value: request);

            return Ok(entity);
        }

        /// <summary>
        /// Cập nhật bản ghi
        /// </summary>
        /// <param name="idOrCode"></param>
        /// <param name="request"></param>
        /// <param name="cancellation"></param>
        /// <returns></returns>
        [HttpPost("update/{idOrCode}")]
        [SwaggerOperation("Cập nhật bản ghi")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        public virtual async Task<IActionResult> UpdateAsync(
            [FromRoute] string idOrCode,
            [FromBody] TAction request,
            CancellationToken cancellation)
        {
            // The permission check comes before validation, so a refused record gets a 400 without
            // its body being validated. The default CanUpdateAsync always allows the action.
            if (!await CanUpdateAsync(idOrCode, cancellation))
                return BadRequest(new MessageResponse
                {
                    Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"
                });

            var validator = _provider.GetService<IValidator<TAction>>();
            if (validator != null)
            {
                var result = await validator.ValidateAsync(request, options => { options.IncludeRuleSets("update"); }, cancellation);
                if (!result.IsValid)
                    return ToBadRequest(result);
            }

            // The service builds the match for the id or code, which keeps update and delete
            // matching records the same way the service does.
            var filter = _service.GetFilterExpression(idOrCode);

            var model = await GetAction(request);
            // The same preparation as create runs here, including SetOnInsert. Whether that value
            // is ever written on update depends on how the service applies the definition.
            var definition = await PrepareActionDefinition(request, model);

            var entity = await _service.UpdateAsync(filter, definition, cancellation);

            // A null result from the service is reported as 404, and in that case neither hook
            // runs.
            if (entity == null)
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });

            await PostUpdateAsync(entity, cancellation);
            await PostExecuteAsync("update", entity.Code, value: request);

            // Unlike create, update returns 200 with no body, so clients need GetByCodeAsync to
            // read the saved state.
            return Ok();
        }

        /// <summary>
        /// Xóa bản ghi
        /// </summary>
        /// <param name="idOrCode"></param>
        /// <param name="cancellation"></param>
        /// <returns></returns>
        [HttpPost("delete/{idOrCode}")]
        [SwaggerOperation("Xóa bản ghi")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        public virtual async Task<ActionResult<T>> DeleteAsync(
            [FromRoute] string idOrCode,
            CancellationToken cancellation)
        {
            // Delete goes through the same CanUpdateAsync gate as update, so one override controls
            // update, delete, publish and unpublish.
            if (!await CanUpdateAsync(idOrCode, cancellation))
                return BadRequest(new MessageResponse
                {
                    Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"
                });

            var filter = _service.GetFilterExpression(idOrCode);

            // The service finds and removes the matching record in one call and returns it. The
            // returned entity gives the hooks the deleted record's data.
            var entity = await _service.FindOneDelete(filter, cancellation);

            if (entity == null)
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });

            await PostDeleteAsync(entity, cancellation);
            // PostExecuteAsync gets no value for delete because there is no request body.
            await PostExecuteAsync("delete", entity.Code);

            return Ok(new MessageResponse
            {
                Message = $"Xóa bản ghi thành công"
            });
        }

        /// <summary>
        /// Xuất bản bản ghi
        /// </summary>
        /// <param name="idOrCode"></param>
        /// <param name="cancellation"></param>
        /// <returns></returns>
        [HttpPost("published/{idOrCode}")]
        [SwaggerOperation("Xuất bản bản ghi")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        public virtual async Task<ActionResult<T>> PublishedAsync(  
            string idOrCode,
            CancellationToken cancellation)
        {
            if (!await CanUpdateAsync(idOrCode, cancellation))
                return BadRequest(new MessageResponse
                {
                    Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"
                });

            // Publishing by id or code is done entirely by the service. The controller only maps a
            // null result to 404.
            var entity = await _service.Published(idOrCode, cancellation);

            if (entity == null)
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });

            // There is no separate publish hook. PostUpdateAsync runs, and the command string
            // "published" lets PostExecuteAsync tell the two cases apart.
            await PostUpdateAsync(entity, cancellation);
            await PostExecuteAsync("published", entity.Code);

            return Ok(entity);
        }

        /// <summary>
        /// Hủy xuất bản bản ghi
        /// </summary>
        /// <param name="idOrCode"></param>
        /// <param name="cancellation"></param>
        /// <returns></returns>
        [HttpPost("unpublished/{idOrCode}")]
        [SwaggerOperation("Hủy xuất bản bản ghi")]
        [SwaggerResponse(StatusCodes.Status200OK)]
        [SwaggerResponse(StatusCodes.Status400BadRequest, type: typeof(MessageResponse))]
        [SwaggerResponse(StatusCodes.Status500InternalServerError)]
        public virtual async Task<ActionResult<T>> UnpublishedAsync( 
            string idOrCode,
            CancellationToken cancellation)
        {
            if (!await CanUpdateAsync(idOrCode, cancellation))
                return BadRequest(new MessageResponse
                {
                    Message = $"Không thể cập nhật bản ghi với mã {idOrCode}"
                });

            var entity = await _service.Unpublished(idOrCode, cancellation);

            if (entity == null)
                return NotFound(new MessageResponse
                {
                    Message = $"Không tìm thấy bản ghi với mã {idOrCode}"
                });

            // As with publish, the update hook runs, and PostExecuteAsync receives "unpublished"
            // to mark the operation.
            await PostUpdateAsync(entity, cancellation);
            await PostExecuteAsync("unpublished", entity.Code);

            return Ok(entity);
        }

        /// <summary>
        /// Hàm thực thi sau khi thêm bản ghi thành công
        /// </summary>
        /// <param name="entity"></param>
        protected virtual Task PostCreateAsync(T entity,CancellationToken cancellation)
        {
            // The default does nothing. Overrides run after the record is stored and before the
            // response is built, so an exception thrown here turns a successful write into an
            // error response.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Hàm thực thi sau khi cập nhật bản ghi thành công
        /// </summary>
        /// <param name="entity"></param>
        protected virtual Task PostUpdateAsync(T entity, CancellationToken cancellation)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Hàm thực thi sau khi xóa bản ghi thành công
        /// </summary>
        /// <param name="entity"></param>
        protected virtual Task PostDeleteAsync(T entity, CancellationToken cancellation)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Hàm thực thi sau khi thực thi một lệnh thành công
        /// </summary>
        /// <param name="command">Lệnh sẽ thực thi bao gồm: create, update, delete, published và unpublished</param>
        /// <param name="code"></param>
        /// <param name="value"></param>
        protected virtual Task PostExecuteAsync(string command, string code, object? value = null)
        {
            // Called last by every write action with the entity's Code. For example, an update of
            // a record with code "A1" calls it with command "update", code "A1" and the request
            // object.
            return Task.CompletedTask;
        }

        protected virtual Task<bool> CanUpdateAsync(string idOrCode, CancellationToken cancellation)
        {
            // Returning false makes update, delete, publish and unpublish respond 400 with the
            // cannot-update message.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Tiền xử lý cập nhật (mặc định là insert)
        /// </summary>
        /// <param name="model"></param>
        /// <param name="definition"></param>
        protected virtual async Task<IUpdateExpression<T>> PrepareActionDefinition(TAction model, IUpdateExpression<T> definition)
        {
            await Task.CompletedTask;
            // SetOnInsert places Status "ACTIVE" into the definition. Overrides should usually
            // call this base version so new records still show up in GetSelectizeAsync.
            return definition
                .SetOnInsert(x => x.Status, "ACTIVE");
        }

        protected virtual Task<IUpdateExpression<T>> GetAction(TAction value)
        {
            // The request turns its own fields into an update expression, using the service as the
            // source of the builder.
            return Task.FromResult(value.ToExpression(_service));
        }

        /// <summary>
        /// Lấy giá trị sắp xếp theo tham số truyền từ phía client
        /// </summary>
        /// <param name="queries"></param>
        /// <returns></returns>
        protected virtual ISortExpression<T> GetSort(IQueryCollection queries)
        {
            // The default ignores the query collection and orders by Code ascending, then
            // CreatedDate descending for records with the same code.
            return _service.CreateSortExpression()
                .Ascending(x => x.Code)
                .Descending(x => x.CreatedDate);
        }

        protected BadRequestObjectResult ToBadRequest(ValidationResult result)
        {
            // Every validation error message is joined with ", ". For example, two failures "Name
            // required" and "Code too long" give Details "Name required, Code too long".
            var messages = string.Join(", ", result.Errors.Select(v => v.ErrorMessage));
            // This body is an anonymous object with fixed Code "400.00" and a generic message. It
            // has a different shape from the MessageResponse used for other 400 responses, so
            // clients must handle both.
            return new BadRequestObjectResult(new
            {
                Code = "400.00",
                Message = "Dữ liệu không hợp lệ. Vui lòng kiểm tra lại",
                Details = messages
            });
        }
    }
}
