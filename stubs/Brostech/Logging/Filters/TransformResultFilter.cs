// Stand-in for the outside base library Brostech: only what DorleTor calls.
using Brostech.Logging.Services.Abstractions;
using Brostech.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Brostech.Logging.Filters;

/// <summary>
/// Hands each MessageResponse that an endpoint returns to the transform service.
/// </summary>
internal sealed class TransformResultFilter(IAspNetCoreTransformService transform) : IAsyncResultFilter
{
    public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
    {
        if (context.Result is ObjectResult { Value: MessageResponse response } result)
            result.Value = await transform.TransformAsync(context, response);

        await next();
    }
}
