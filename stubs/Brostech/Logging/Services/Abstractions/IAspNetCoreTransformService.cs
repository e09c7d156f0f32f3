// Stand-in for the outside base library Brostech: only what DorleTor calls.
using Brostech.Models;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Brostech.Logging.Services.Abstractions;

/// <summary>
/// Rewrites each MessageResponse that an endpoint returns.
/// </summary>
public interface IAspNetCoreTransformService
{
    Task<MessageResponse?> TransformAsync(FilterContext context, MessageResponse? response);
}
