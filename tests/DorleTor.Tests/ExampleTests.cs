using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace DorleTor.Tests;

/// <summary>
/// The record endpoints over HTTP, through the example's program.
/// </summary>
[Collection("mongo")]
public class ExampleTests(MongoServer server) : IAsyncLifetime
{
    private ExampleFactory _factory = null!;
    private HttpClient _client = null!;

    public Task InitializeAsync()
    {
        _factory = new ExampleFactory(server);
        _client = _factory.CreateClient();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _factory.DisposeAsync();

    private async Task<(HttpStatusCode Status, JsonElement Body)> Post(string url, object? body = null)
    {
        var response = await _client.PostAsync(url, body is null ? null : JsonContent.Create(body));
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement);
    }

    private async Task<JsonElement> Create(string records, object body)
    {
        var (status, created) = await Post($"/api/{records}/create", body);
        Assert.Equal(HttpStatusCode.OK, status);
        return created;
    }

    private static string[] Codes(JsonElement list) => list.EnumerateArray().Select(x => x.GetProperty("code").GetString()!).ToArray();

    [Fact]
    public async Task ListsActiveRecordsByNameOnBothControllers()
    {
        await Create("categories", new { code = "B", name = "Bikes" });
        await Create("categories", new { code = "A", name = "Tools" });
        await Create("categories", new { code = "C", name = "Apples" });
        await Post("/api/categories/unpublished/C");
        await Create("products", new { code = "P", name = "Wrench", categoryCode = "A" });

        Assert.Equal(["B", "A"], Codes((await Post("/api/categories")).Body));
        Assert.Equal(["P"], Codes((await Post("/api/products")).Body));
    }

    [Fact]
    public async Task SearchesPagesByTextAndStatus()
    {
        foreach (var code in new[] { "K1", "K2", "K3" })
            await Create("categories", new { code, name = "Élan " + code });
        await Create("categories", new { code = "Z9", name = "Other" });
        await Post("/api/categories/unpublished/K3");

        var (status, page) = await Post("/api/categories/2/1", new { text = "ELAN", status = "active" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(2, page.GetProperty("count").GetInt32());
        Assert.Equal(["K2"], Codes(page.GetProperty("models")));

        Assert.Equal(["K3"], Codes((await Post("/api/categories/1/10", new { text = "elan", status = "inactive" })).Body.GetProperty("models")));

        var (refused, error) = await Post("/api/categories/1/10", new { text = "" });
        Assert.Equal(HttpStatusCode.BadRequest, refused);
        Assert.Equal("400.00", error.GetProperty("code").GetString());

        await Create("products", new { code = "W1", name = "Wrench", categoryCode = "K1" });
        var products = (await Post("/api/products/1/10", new { text = "Wrench" })).Body;
        Assert.Equal(["W1"], Codes(products.GetProperty("models")));
    }

    [Fact]
    public async Task GetsViewWithJoinedCategoryOr404()
    {
        await Create("categories", new { code = "TOOLS", name = "Tools" });
        var product = await Create("products", new { code = "W1", name = "Wrench", categoryCode = "TOOLS" });

        var (status, view) = await Post("/api/products/W1");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Tools", view.GetProperty("category").GetProperty("name").GetString());
        Assert.Equal("W1", (await Post($"/api/products/{product.GetProperty("id").GetString()}")).Body.GetProperty("code").GetString());

        var (missing, message) = await Post("/api/categories/NOPE");
        Assert.Equal(HttpStatusCode.NotFound, missing);
        Assert.Contains("NOPE", message.GetProperty("message").GetString());
    }

    [Fact]
    public async Task CreatesActiveRecordWithGeneratedCode()
    {
        var created = await Create("categories", new { name = "Bikes" });

        Assert.Matches($"^{DateTime.Now:yyyyMM}00001[A-Z]{{3}}$", created.GetProperty("code").GetString());
        Assert.Equal("ACTIVE", created.GetProperty("status").GetString());
        Assert.Equal("Bikes", (await Post($"/api/categories/{created.GetProperty("code").GetString()}")).Body.GetProperty("name").GetString());
    }

    [Fact]
    public async Task UpdatesRecordOr404()
    {
        await Create("categories", new { code = "TOOLS", name = "Tools" });

        Assert.Equal(HttpStatusCode.OK, (await Post("/api/categories/update/TOOLS", new { name = "Hand tools" })).Status);
        var updated = (await Post("/api/categories/TOOLS")).Body;
        Assert.Equal("Hand tools", updated.GetProperty("name").GetString());
        Assert.Equal("ACTIVE", updated.GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await Post("/api/categories/update/NOPE", new { name = "x" })).Status);
    }

    [Fact]
    public async Task DeletesRecord()
    {
        await Create("products", new { code = "W1", name = "Wrench" });

        Assert.Equal(HttpStatusCode.OK, (await Post("/api/products/delete/W1")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Post("/api/products/W1")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await Post("/api/products/delete/W1")).Status);
    }

    [Fact]
    public async Task PublishesAndUnpublishes()
    {
        await Create("categories", new { code = "TOOLS", name = "Tools" });

        Assert.Equal("INACTIVE", (await Post("/api/categories/unpublished/TOOLS")).Body.GetProperty("status").GetString());
        Assert.Empty(Codes((await Post("/api/categories")).Body));
        Assert.Equal("ACTIVE", (await Post("/api/categories/published/TOOLS")).Body.GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await Post("/api/products/published/NOPE")).Status);
    }
}
