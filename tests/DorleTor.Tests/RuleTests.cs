using Brostech.Logging.Services.Abstractions;
using Brostech.Models;
using DorleTor.Attributes;
using DorleTor.Entities;
using DorleTor.Requests;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace DorleTor.Tests;

public class RuleTests
{
    private class Record : BaseEntity
    {
    }

    private class Collector : ILogEventSink
    {
        public List<LogEvent> Events { get; } = new();
        public void Emit(LogEvent logEvent) => Events.Add(logEvent);
    }

    private static ServiceProvider Provider(params (string, string)[] settings)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(settings.ToDictionary(x => x.Item1, x => (string?)x.Item2))
            .Build();
        var services = new ServiceCollection().AddSingleton<IConfiguration>(configuration);
        services.ConfigureDorleTor(configuration);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Logs one event through the enrichers that ConfigureDorleTor registers for a request scope.
    /// </summary>
    private static LogEvent Log(ServiceProvider provider, HttpContext? context, LogEventLevel level, string template = "hello", params object[] values)
    {
        provider.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
        using var scope = provider.CreateScope();
        var collector = new Collector();
        using var logger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .Enrich.With(scope.ServiceProvider.GetServices<ILogEventEnricher>().ToArray())
            .WriteTo.Sink(collector)
            .CreateLogger();
        logger.Write(level, template, values);
        return collector.Events.Single();
    }

    private static string? Value(LogEvent logEvent, string name)
        => logEvent.Properties.TryGetValue(name, out var value) ? ((ScalarValue)value).Value?.ToString() : null;

    [Fact]
    public void LogLevelEnricherNamesLevelsAndKeepsRequestStartTime()
    {
        using var provider = Provider();

        Assert.Equal("error", Value(Log(provider, null, LogEventLevel.Fatal), "DorleTorLogLevel"));
        Assert.Equal("warn", Value(Log(provider, null, LogEventLevel.Warning), "DorleTorLogLevel"));
        Assert.Equal("info", Value(Log(provider, null, LogEventLevel.Information), "DorleTorLogLevel"));
        Assert.Equal("trace", Value(Log(provider, null, LogEventLevel.Verbose), "DorleTorLogLevel"));
        Assert.Equal("debug", Value(Log(provider, null, LogEventLevel.Debug), "DorleTorLogLevel"));

        Assert.Matches(@"^\w{3} \d{2}, \d{4} @ \d{2}:\d{2}:\d{2}\.\d{3}$", Value(Log(provider, null, LogEventLevel.Information), "RequestStartTime"));
        Assert.Equal("kept", Value(Log(provider, null, LogEventLevel.Information, "{RequestStartTime}", "kept"), "RequestStartTime"));
    }

    [Fact]
    public void RequestEnricherReadsHeadersAndTokenUser()
    {
        using var provider = Provider();
        var context = new DefaultHttpContext();
        context.Request.Headers["x-forwarded-host"] = "shop.example";
        context.Request.Headers["MC-SRC-SYSTEM"] = "crm";
        // header {"alg":"none"}, payload {"preferred_username":"anna"}, no signature
        context.Request.Headers["Authorization"] = "Bearer eyJhbGciOiJub25lIn0.eyJwcmVmZXJyZWRfdXNlcm5hbWUiOiJhbm5hIn0.";

        var logEvent = Log(provider, context, LogEventLevel.Information);
        Assert.Equal("shop.example", Value(logEvent, "DorleTorForwardedHost"));
        Assert.Equal("crm", Value(logEvent, "DorleTorSourceSystem"));
        Assert.Equal("", Value(logEvent, "DorleTorForwardedPrefix"));
        Assert.Equal("anna", Value(logEvent, "DorleTorUsername"));

        context.Request.Headers["Authorization"] = "Bearer not-a-token";
        Assert.Equal("", Value(Log(provider, context, LogEventLevel.Information), "DorleTorUsername"));
        context.Request.Headers.Remove("Authorization");
        Assert.Equal("", Value(Log(provider, context, LogEventLevel.Information), "DorleTorUsername"));

        var outside = Log(provider, null, LogEventLevel.Information);
        Assert.Null(Value(outside, "DorleTorForwardedHost"));
        Assert.Null(Value(outside, "DorleTorUsername"));
    }

    [Fact]
    public async Task DefaultFilterRequestSwitchesOnStatus()
    {
        var records = new[] { "ACTIVE", "INACTIVE", "TERMINATED" }.Select(x => new Record { Status = x }).ToList();

        async Task<string[]> Match(string? status)
        {
            var filter = await new DefaultFilterRequest<Record> { Status = status }.ToExpression(null!);
            return records.Where(filter.Compile()).Select(x => x.Status).ToArray();
        }

        Assert.Equal(["ACTIVE"], await Match("active"));
        Assert.Equal(["INACTIVE"], await Match("inactive"));
        Assert.Equal(["TERMINATED"], await Match("terminate"));
        Assert.Equal(["INACTIVE", "TERMINATED"], await Match("none-active"));
        Assert.Equal(3, (await Match("ACTIVE")).Length);
        Assert.Equal(3, (await Match(null)).Length);
    }

    [Fact]
    public void StringObjectIdSerializerReadsObjectIdAndString()
    {
        var id = ObjectId.GenerateNewId();

        Assert.Equal(id.ToString(), BsonSerializer.Deserialize<Record>(new BsonDocument { { "_id", id }, { "Code", "A" } }).Id);
        Assert.Equal("plain-id", BsonSerializer.Deserialize<Record>(new BsonDocument { { "_id", "plain-id" }, { "Code", "A" } }).Id);
        Assert.Equal(new BsonString(id.ToString()), new Record { Id = id.ToString() }.ToBsonDocument()["_id"]);
    }

    [Fact]
    public void TextJoinsCodeAndNameWithoutAccents()
    {
        var record = new Record { Code = "AB1", Name = "Élan  Đồng" };

        Assert.Equal("ab1 elan dong", record.Text);
        Assert.Equal("ab1 elan dong", record.ToBsonDocument()["__text"]);
    }

    [Fact]
    public async Task TransformPrefixesServiceAndFeatureCodes()
    {
        using var provider = Provider(("service_code", "AB"));
        var transform = provider.GetRequiredService<IAspNetCoreTransformService>();

        FilterContext Context(params object[] metadata)
        {
            var action = new ActionContext(new DefaultHttpContext(), new RouteData(), new ActionDescriptor { EndpointMetadata = metadata });
            return new ResultExecutingContext(action, new List<IFilterMetadata>(), new OkResult(), new object());
        }

        Assert.Equal("AB0712", (await transform.TransformAsync(Context(new FeatureCodeAttribute("07")), new MessageResponse { Code = "12" }))!.Code);
        Assert.Equal("AB12", (await transform.TransformAsync(Context(), new MessageResponse { Code = "12" }))!.Code);
    }
}
