/*
 * Serilog enricher that copies request details from the current HTTP context onto each log event:
 * forwarded host and prefix headers, a source-system header, the original forwarded-for and host
 * headers, and a username read from a bearer JWT. For each event it opens a DI scope to resolve
 * IHttpContextAccessor and skips events logged outside a request. It adds each property only if
 * the event doesn't already carry one.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Core;
using Serilog.Events;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace DorleTor.Logging.Enrichers
{
    internal class DorleTorRequestEnricher : ILogEventEnricher
    {
        private IServiceProvider _provider;

        public DorleTorRequestEnricher(IServiceProvider provider)
        {
            _provider = provider;
        }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // A scope is created and disposed for each log event, so the accessor is resolved per
            // event rather than kept in a field.
            using var scope = _provider.CreateScope();
            var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
            var context = accessor.HttpContext;
            if (context is null) return;
            logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "DorleTorForwardedHost",
                () => context.GetHeader("X-Forwarded-Host")));
            logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "DorleTorForwardedPrefix",
                () => context.GetHeader("X-Forwarded-Prefix")));
            logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "DorleTorSourceSystem",
                () => context.GetHeader("mc-src-system")));
            logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "DorleTorOriginalForwardedFor",
                () => context.GetHeader("x-original-forwarded-for")));
            logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "DorleTorOriginalHost",
                () => context.GetHeader("original-host")));
            logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "DorleTorUsername",
                () => GetUsername(context)));
        }

        /// <summary>
        /// The value is computed when the property is built, and destructureObjects is true so
        /// complex values are captured as structured data.
        /// </summary>
        private static LogEventProperty GetProperty(ILogEventPropertyFactory factory, string key, Func<object> func)
            => factory.CreateProperty(key, func.Invoke(), true);

        private static string GetUsername(HttpContext context)
        {
            // The header name match ignores case. With no authorization header, FirstOrDefault
            // returns a default pair, and the resulting value is caught by the empty check below.
            var token = context.Request.Headers
                .FirstOrDefault(x => "authorization".Equals(x.Key, StringComparison.CurrentCultureIgnoreCase))
                .Value.ToString();
            if (string.IsNullOrEmpty(token))
                return string.Empty;
            // Strips every "Bearer " occurrence, so "Bearer abc.def.ghi" becomes "abc.def.ghi"
            // before parsing.
            var tokenValue = token.Replace("Bearer ", string.Empty);
            var handler = new JwtSecurityTokenHandler();
            if (!handler.CanReadToken(tokenValue)) return string.Empty;
            var jwt = handler.ReadToken(tokenValue) as JwtSecurityToken;
            if (jwt is null) return string.Empty;
            // Yields an empty string when the claim is absent, just like an unreadable or non-JWT
            // token.
            return jwt.Claims.FirstOrDefault(x => x.Type == "preferred_username")?.Value ?? string.Empty;
        }
    }
}
