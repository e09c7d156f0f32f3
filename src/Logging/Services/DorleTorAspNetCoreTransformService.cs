/*
 * Prefixes a filter's message response code with the configured service_code, plus the
 * FeatureCodeAttribute code when the endpoint metadata has one. The work is synchronous despite
 * the async signature, and the same response object is modified and returned.
 */
using Brostech.Logging.Services.Abstractions;
using Brostech.Models;
using DorleTor.Attributes;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace DorleTor.Logging.Services
{
    public class DorleTorAspNetCoreTransformService : IAspNetCoreTransformService
    {
        private readonly string _service_code;

        public DorleTorAspNetCoreTransformService(IConfiguration configuration)
        {
            // A missing setting gives an empty prefix.
            _service_code = configuration.GetValue("service_code", string.Empty) ?? string.Empty;
        }

        public async Task<MessageResponse?> TransformAsync(FilterContext context, MessageResponse? response)
        {
            await Task.CompletedTask;

            var codeAttrib = context
                .ActionDescriptor
                .EndpointMetadata
                .FirstOrDefault(meta => meta is FeatureCodeAttribute)
                as FeatureCodeAttribute;

            if (codeAttrib is not null)
            {
                // With service_code "SV", feature code "07" and response code "12", the result is
                // "SV0712".
                response!.Code = _service_code + codeAttrib.Code + response.Code;
                return response;
            }
            else
            {
                response!.Code = _service_code + response.Code;
                return response;
            }
        }
    }
}
