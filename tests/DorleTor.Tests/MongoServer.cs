using System.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace DorleTor.Tests;

/// <summary>
/// The stand-in MongoDB server of stubs/mongo, started on a free loopback port for the tests.
/// </summary>
public sealed class MongoServer : IDisposable
{
    private readonly Process _process;

    public MongoServer()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "DorleTor.slnx")))
            root = Path.GetDirectoryName(root)!;
        _process = Process.Start(new ProcessStartInfo("node", [Path.Combine(root, "stubs", "mongo", "server.js"), "0"]) { RedirectStandardOutput = true })!;
        // The server's first line is "listening on <address>:<port>".
        ConnectionString = "mongodb://" + _process.StandardOutput.ReadLine()!.Split(' ').Last();
    }

    public string ConnectionString { get; }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

[CollectionDefinition("mongo")]
public class MongoCollection : ICollectionFixture<MongoServer>
{
}

/// <summary>
/// The example's program on the stand-in server, each factory with a database of its own.
/// </summary>
public class ExampleFactory(MongoServer server) : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Mongo", server.ConnectionString);
        builder.UseSetting("Database", "test" + Guid.NewGuid().ToString("N"));
    }
}
