// Stand-in for the outside base library Brostech: only what DorleTor calls.
namespace Brostech.Logging.Services.Abstractions;

/// <summary>
/// Gives the Serilog expression template that every log event is written with.
/// </summary>
public interface ISerilogTemplateService
{
    string GetTemplate();
}
