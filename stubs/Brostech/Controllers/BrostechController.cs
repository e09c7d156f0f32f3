// Stand-in for the outside base library Brostech: only what DorleTor calls.
using Microsoft.AspNetCore.Mvc;

namespace Brostech.Controllers;

/// <summary>
/// Base of every record controller.
/// </summary>
public abstract class BrostechController : ControllerBase
{
}
