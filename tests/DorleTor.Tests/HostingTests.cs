using System.Net;
using System.Text.Json;
using DorleTor.Services.Abstractions;
using Example;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using Xunit;

namespace DorleTor.Tests;

/// <summary>
/// Logging, response codes and the hosting startup, through the example's program.
/// </summary>
[Collection("mongo")]
public class HostingTests(MongoServer server)
{
    [Fact]
    public async Task WritesEachRequestEventAsJsonLineWithEnrichers()
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            await using var factory = new ExampleFactory(server);
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/categories/NOPE");
            request.Headers.Add("X-Forwarded-Host", "logging.example");
            request.Headers.Add("mc-src-system", "crm");
            // header {"alg":"none"}, payload {"preferred_username":"anna"}, no signature
            request.Headers.Add("Authorization", "Bearer eyJhbGciOiJub25lIn0.eyJwcmVmZXJyZWRfdXNlcm5hbWUiOiJhbm5hIn0.");
            await factory.CreateClient().SendAsync(request);
        }
        finally
        {
            Console.SetOut(console);
        }

        var lines = output.ToString().Split('\n').Where(x => x.Contains("logging.example")).Select(x => JsonDocument.Parse(x).RootElement).ToList();
        Assert.NotEmpty(lines);
        Assert.All(lines, line =>
        {
            Assert.Equal("info", line.GetProperty("mc_log_level").GetString());
            Assert.Equal("crm", line.GetProperty("mc-src-system").GetString());
            Assert.Equal("anna", line.GetProperty("mc_username").GetString());
            Assert.NotEmpty(line.GetProperty("trace.id").GetString()!);
        });
    }

    [Fact]
    public async Task PrefixesResponseCodesWithServiceAndFeatureCodes()
    {
        await using var factory = new ExampleFactory(server);
        var client = factory.CreateClient();

        async Task<string?> Code(string url)
        {
            var response = await client.PostAsync(url, null);
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString();
        }

        Assert.Equal("EX01", await Code("/api/products/NOPE"));
        Assert.Equal("EX", await Code("/api/categories/NOPE"));
    }

    [Fact]
    public async Task HostingStartupAloneRegistersServices()
    {
        var builder = WebApplication.CreateBuilder(["--hostingStartupAssemblies=DorleTor"]);
        builder.Services.AddSingleton(new MongoClient(server.ConnectionString).GetDatabase("startup").GetCollection<Category>("categories"));
        await using var app = builder.Build();

        Assert.IsType<CategoryService>(app.Services.GetRequiredService<IBaseService<Category>>());
    }
}
