using Brostech.Exceptions;
using DorleTor.Attributes;
using DorleTor.Entities;
using DorleTor.Services;
using DorleTor.Services.Abstractions;
using Example;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace DorleTor.Tests;

public class Ticket : BaseEntity
{
    public int Seats { get; set; }
}

/// <summary>
/// A service whose records get codes from the counter.
/// </summary>
public class TicketService(IServiceProvider provider) : MongoService<Ticket>(provider)
{
    protected override bool CodeStandardization => true;
    protected override string EXCEPTION_SORT_CODE => "SORT";
    protected override string EXCEPTION_UPDATE_CODE => "UPDATE";
}

public class CategoryWithProducts : Category
{
    [ReferenceFor("products", "Code", "CategoryCode", "Products")]
    public List<Product> Products { get; set; } = new();
}

public class ProductWithCategory : Product
{
    [ReferenceFor("categories", "CategoryCode", "Code", "Category")]
    public Category Category { get; set; } = null!;
}

/// <summary>
/// The service calls beyond the controllers, on the services as the example's program registers
/// them.
/// </summary>
[Collection("mongo")]
public class ServiceTests(MongoServer server) : IAsyncLifetime
{
    private class ForeignSort : ISortExpression<Ticket>
    {
        public ISortExpression<Ticket> Ascending(System.Linq.Expressions.Expression<Func<Ticket, object>> field) => this;
        public ISortExpression<Ticket> Descending(System.Linq.Expressions.Expression<Func<Ticket, object>> field) => this;
    }

    private class ForeignUpdate : IUpdateExpression<Ticket>
    {
        public IUpdateExpression<Ticket> Set<TField>(System.Linq.Expressions.Expression<Func<Ticket, TField>> field, TField value) => this;
        public IUpdateExpression<Ticket> SetOnInsert<TField>(System.Linq.Expressions.Expression<Func<Ticket, TField>> field, TField value) => this;
        public IUpdateExpression<Ticket> Inc<TField>(System.Linq.Expressions.Expression<Func<Ticket, TField>> field, TField value) => this;
        public IUpdateExpression<Ticket> AddToSet<TField>(System.Linq.Expressions.Expression<Func<Ticket, IEnumerable<TField>>> field, TField value) => this;
        public IUpdateExpression<Ticket> RemoveFromSet<TField>(System.Linq.Expressions.Expression<Func<Ticket, IEnumerable<TField>>> field, TField value) => this;
    }

    private class TestFactory(MongoServer server) : ExampleFactory(server)
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            builder.ConfigureServices(services => services.AddSingleton(provider =>
                provider.GetRequiredService<IMongoCollection<Category>>().Database.GetCollection<Ticket>("tickets")));
        }
    }

    private TestFactory _factory = null!;
    private IBaseService<Category> _categories = null!;
    private IBaseService<Product, ProductView> _products = null!;
    private TicketService _tickets = null!;

    public Task InitializeAsync()
    {
        _factory = new TestFactory(server);
        _categories = _factory.Services.GetRequiredService<IBaseService<Category>>();
        _products = _factory.Services.GetRequiredService<IBaseService<Product, ProductView>>();
        _tickets = (TicketService)_factory.Services.GetRequiredService<IBaseService<Ticket>>();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _factory.DisposeAsync();

    private IMongoCollection<T> Collection<T>(string name)
        => _factory.Services.GetRequiredService<IMongoCollection<Category>>().Database.GetCollection<T>(name);

    private async Task Seed()
    {
        await _categories.InsertMany([new Category { Code = "TOOLS", Name = "Tools" }, new Category { Code = "BIKES", Name = "Bikes" }]);
        await _products.InsertMany([
            new Product { Code = "W1", Name = "Wrench", CategoryCode = "TOOLS" },
            new Product { Code = "H1", Name = "Hammer", CategoryCode = "TOOLS" },
            new Product { Code = "X1", Name = "Orphan", CategoryCode = "NONE" },
        ]);
    }

    private static string Month => DateTime.Now.ToString("yyyyMM");

    [Fact]
    public async Task InsertsStampAndGiveCodes()
    {
        var category = new Category { Name = "Plain" };
        await _categories.InsertOne(category);
        Assert.True(Guid.TryParse(category.Code, out _));
        Assert.NotEqual(default, category.CreatedDate);
        Assert.Equal("Plain", (await _categories.GetByIdOrCode(category.Code)).Name);

        var ticket = new Ticket { Name = "First" };
        await _tickets.InsertOne(ticket);
        Assert.Matches($"^{Month}00001[A-Z]{{3}}$", ticket.Code);

        List<Ticket> more = [new Ticket { Name = "A" }, new Ticket { Name = "B" }, new Ticket { Code = "KEPT" }];
        await _tickets.InsertMany(more);
        Assert.Equal(["00002", "00003"], more.Take(2).Select(x => x.Code.Substring(6, 5)).Order());
        Assert.Equal("KEPT", more[2].Code);
        Assert.Equal(4, await _tickets.Count(x => true));
    }

    [Fact]
    public async Task GeneratesCodesFromMonthlyCounter()
    {
        var first = await _tickets.GenerateCode(new Ticket());
        var second = await _tickets.GenerateCode(new Ticket(), increment: 5);

        Assert.Matches($"^{Month}00001[A-Z]{{3}}$", first);
        Assert.Matches($"^{Month}00006[A-Z]{{3}}$", second);
        var counter = await Collection<CodeGenerate>("code_generates").Find(x => x.Code == $"TICKET-{Month}").SingleAsync();
        Assert.Equal(6, counter.Count);
        Assert.True(ObjectId.TryParse(counter.Id, out _));
        Assert.Equal(BsonType.ObjectId, (await Collection<BsonDocument>("code_generates").Find(new BsonDocument()).SingleAsync())["_id"].BsonType);
    }

    [Fact]
    public async Task BulkWritesUpsertAndUpdateInChunks()
    {
        var names = new List<string> { "a", "b", "c" };
        await _tickets.BulkUpsert(names, x => t => t.Code == x, x => _tickets.CreateUpdateExpression().Set(t => t.Name, x.ToUpper()), size: 2);
        Assert.Equal(["A", "B", "C"], (await _tickets.GetByExpression(x => true, _tickets.CreateSortExpression().Ascending(x => x.Code))).Select(x => x.Name));
        Assert.True(ObjectId.TryParse((await _tickets.GetByIdOrCode("a")).Id, out _));

        await _tickets.BulkUpdateOne(names, x => t => t.Code == x || t.Code == "c", x => _tickets.CreateUpdateExpression().Inc(t => t.Seats, 1), size: 2);
        await _tickets.BulkUpdateMany(["x"], x => t => t.Seats > 0, x => _tickets.CreateUpdateExpression().Inc(t => t.Seats, 10), size: 1);
        Assert.Equal([11, 11, 11], (await _tickets.GetByExpression(x => true)).Select(x => x.Seats));
        Assert.Equal(3, await _tickets.Count(x => true));
    }

    [Fact]
    public async Task ReplacesAndFindsOneAroundUpdatesAndUpserts()
    {
        await Seed();
        var tools = await _categories.GetByIdOrCode("TOOLS");
        tools.Name = "Hand tools";
        await _categories.ReplaceOne(tools);
        Assert.Equal("Hand tools", (await _categories.GetByIdOrCode(tools.Id)).Name);

        Assert.Equal("Hand tools", (await _categories.FindOneBeforeUpdate(x => x.Code == "TOOLS", _categories.CreateUpdateExpression().Set(x => x.Name, "T2"))).Name);
        Assert.Equal("T3", (await _categories.FindOneAfterUpdate(x => x.Code == "TOOLS", _categories.CreateUpdateExpression().Set(x => x.Name, "T3"))).Name);
        Assert.Null(await _categories.FindOneAfterUpdate(x => x.Code == "NOPE", _categories.CreateUpdateExpression().Set(x => x.Name, "N")));

        Assert.Null(await _categories.FindOneBeforeUpsert(x => x.Code == "NEW1", _categories.CreateUpdateExpression().SetOnInsert(x => x.Name, "New one")));
        var upserted = await _categories.FindOneAfterUpsert(x => x.Code == "NEW2", _categories.CreateUpdateExpression().SetOnInsert(x => x.Name, "New two"));
        Assert.Equal(("NEW2", "New two"), (upserted.Code, upserted.Name));
        Assert.Equal("New one", (await _categories.GetByIdOrCode("NEW1")).Name);
        Assert.Equal("New two", (await _categories.FindOneAfterUpsert(x => x.Code == "NEW2", _categories.CreateUpdateExpression().SetOnInsert(x => x.Name, "Ignored"))).Name);
    }

    [Fact]
    public async Task CountsDistinctPositionsAndDeletes()
    {
        await Seed();
        var byName = _products.CreateSortExpression().Ascending(x => x.Name);

        Assert.Equal(["NONE", "TOOLS"], (await _products.Distinct(x => true, x => x.CategoryCode)).Order());
        Assert.Equal(1, await _products.Count("W1"));
        Assert.Equal(2, await _products.Count(x => x.CategoryCode == "TOOLS"));
        Assert.Equal("X1", (await _products.GetSingleByExpression(x => true, byName, position: 2)).Code);
        Assert.Null(await _products.GetSingleByExpression(x => true, byName, position: 4));

        await _products.DeleteOne(x => x.Code == "W1");
        await _categories.DeleteMany(x => true);
        var service = (ProductService)_products;
        await service.ForceDeleteOne(x => x.Code == "H1");
        Assert.Equal(["X1"], (await _products.GetByExpression(x => true)).Select(x => x.Code));
        await service.ForceDeleteMany(x => x.CategoryCode == "NONE");
        Assert.Equal(0, await _products.Count(x => true) + await _categories.Count(x => true));
    }

    [Fact]
    public async Task CreatesIndexesNamedAfterType()
    {
        await _tickets.CreateIndexes();
        await _tickets.CreateIndexes();

        var clash = new CreateIndexModel<Ticket>(Builders<Ticket>.IndexKeys.Ascending(x => x.Seats), new CreateIndexOptions { Name = "ticket_code_name_created" });
        await Assert.ThrowsAsync<MongoCommandException>(() => Collection<Ticket>("tickets").Indexes.CreateOneAsync(clash));
    }

    [Fact]
    public async Task ReadsViewsWithJoinedCategory()
    {
        await Seed();
        var byCode = _products.CreateSortExpression().Descending(x => x.Code);

        Assert.Equal("Tools", (await _products.GetViewByIdOrCode("W1")).Category.Name);
        Assert.Null((await _products.GetViewByIdOrCode("X1")).Category);
        Assert.Equal(["X1", "W1", "H1"], (await _products.GetViewByExpression(x => true, byCode)).Select(x => x.Code));

        var streamed = new List<ProductView>();
        await foreach (var view in _products.GetAsyncViewByExpression(x => x.CategoryCode == "TOOLS"))
            streamed.Add(view);
        Assert.All(streamed, x => Assert.Equal("Tools", x.Category.Name));
        Assert.Equal(2, streamed.Count);

        var page = await _products.GetViewPagingByExpression(2, 1, x => true, _products.CreateSortExpression().Ascending(x => x.Code));
        Assert.Equal((3L, "W1", "Tools"), (page.Count, page.Models.Single().Code, page.Models.Single().Category.Name));

        var found = await _products.SearchViewPagingByExpression(1, 10, " Wrénch ", x => true);
        Assert.Equal((1L, "Tools"), (found.Count, found.Models.Single().Category.Name));
        Assert.Equal(0, (await _products.SearchViewPagingByExpression(1, 10, "nothing", x => true)).Count);

        Assert.Equal("H1", (await _products.GetSingleViewByExpression(x => x.CategoryCode == "TOOLS", _products.CreateSortExpression().Ascending(x => x.Code))).Code);

        // A stream left after its first view still closes the server cursor that holds the rest.
        await _products.InsertMany(Enumerable.Range(0, 101).Select(i => new Product { Code = $"P{i}", CategoryCode = "TOOLS" }).ToList());
        await foreach (var view in _products.GetAsyncViewByExpression(x => true))
            break;
        var status = await Collection<Category>("categories").Database.RunCommandAsync<BsonDocument>(new BsonDocument("serverStatus", 1));
        Assert.Equal(0, status["metrics"]["cursor"]["open"]["total"].ToInt32());
    }

    [Fact]
    public async Task IncludesJoinByReferenceFor()
    {
        await Seed();
        var products = Collection<ProductWithCategory>("products");
        var categories = Collection<CategoryWithProducts>("categories");

        var kept = await products.Aggregate().Include(x => x.Category).SortBy(x => x.Code).ToListAsync();
        Assert.Equal([("H1", "Tools"), ("W1", "Tools"), ("X1", null)], kept.Select(x => (x.Code, x.Category?.Name)));
        var dropped = await products.Aggregate().Include(x => x.Category, preserve: false).ToListAsync();
        Assert.Equal(2, dropped.Count);
        var projected = await products.Aggregate().Include(x => x.Category, p => p.Project(Builders<Category>.Projection.Include(c => c.Code).Exclude(c => c.Id))).Match(x => x.Code == "W1").FirstAsync();
        Assert.Equal(("TOOLS", null), (projected.Category.Code, projected.Category.Name));

        var joined = await categories.Aggregate().Includes(x => x.Products).SortByDescending(x => x.Code).ToListAsync();
        Assert.Equal([["H1", "W1"], []], joined.Select(x => x.Products.Select(p => p.Code).Order().ToArray()));
        var filtered = await categories.Aggregate().Includes(x => x.Products, p => p.Match(x => x.Name == "Hammer")).Match(x => x.Code == "TOOLS").FirstAsync();
        Assert.Equal(["H1"], filtered.Products.Select(x => x.Code));
        var bare = await categories.Aggregate().Includes(x => x.Products, p => p.Project(Builders<Product>.Projection.Include(x => x.Code).Exclude(x => x.Id))).Match(x => x.Code == "TOOLS").FirstAsync();
        Assert.All(bare.Products, x => Assert.Null(x.Name));
    }

    [Fact]
    public async Task IncludesJoinOnPipelineDefinitions()
    {
        await Seed();
        PipelineDefinition<ProductWithCategory, ProductWithCategory> products = new EmptyPipelineDefinition<ProductWithCategory>();
        PipelineDefinition<CategoryWithProducts, CategoryWithProducts> categories = new EmptyPipelineDefinition<CategoryWithProducts>();

        var single = await Collection<ProductWithCategory>("products").Aggregate(products.Include(x => x.Category, preserve: false)).ToListAsync();
        Assert.Equal(["Tools", "Tools"], single.Select(x => x.Category.Name));
        var projected = await Collection<ProductWithCategory>("products").Aggregate(products.Include(x => x.Category, p => p.Project(Builders<Category>.Projection.Include(c => c.Code).Exclude(c => c.Id)), preserve: false)).ToListAsync();
        Assert.All(projected, x => Assert.Equal(("TOOLS", null), (x.Category.Code, x.Category.Name)));

        var joined = await Collection<CategoryWithProducts>("categories").Aggregate(categories.Includes(x => x.Products).Match(x => x.Code == "TOOLS")).SingleAsync();
        Assert.Equal(2, joined.Products.Count);
        var bare = await Collection<CategoryWithProducts>("categories").Aggregate(categories.Includes(x => x.Products, p => p.Project(Builders<Product>.Projection.Include(x => x.Code).Exclude(x => x.Id))).Match(x => x.Code == "TOOLS")).SingleAsync();
        Assert.All(bare.Products, x => Assert.Null(x.Name));
    }

    [Fact]
    public async Task PagesFromOneWithTenByDefault()
    {
        await _tickets.InsertMany(Enumerable.Range(1, 12).Select(i => new Ticket { Code = $"T{i:D2}" }).ToList());
        var byCode = _tickets.CreateSortExpression().Ascending(x => x.Code);

        var zero = await _tickets.GetPagingByExpression(0, 0, x => true, byCode);
        var one = await _tickets.GetPagingByExpression(1, -3, x => true, byCode);
        Assert.Equal((12L, 10), (zero.Count, zero.Models.Count));
        Assert.Equal(zero.Models.Select(x => x.Code), one.Models.Select(x => x.Code));
        Assert.Equal(["T05", "T06"], (await _tickets.GetPagingByExpression(3, 2, x => true, byCode)).Models.Select(x => x.Code));
    }

    [Fact]
    public async Task SearchNormalisesText()
    {
        await _tickets.InsertMany([new Ticket { Code = "AB1", Name = "Đồng  Élan" }, new Ticket { Code = "CD2", Name = "Other" }]);

        Assert.Equal(["AB1"], (await _tickets.SearchPagingByExpression(1, 10, "  DONG   ELAN ", x => true)).Models.Select(x => x.Code));
        Assert.Equal(["AB1"], (await _tickets.SearchPagingByExpression(1, 10, "ab", x => true)).Models.Select(x => x.Code));
        Assert.Equal(2, (await _tickets.SearchPagingByExpression(1, 10, "   ", x => true)).Count);
        Assert.Equal(0, (await _tickets.SearchPagingByExpression(1, 10, null!, x => x.Code == "XX")).Count);
    }

    [Fact]
    public async Task RefusesForeignSortAndUpdateTypes()
    {
        var sort = await Assert.ThrowsAsync<CaughtException>(() => _tickets.GetByExpression(x => true, new ForeignSort()));
        Assert.Equal("SORT", sort.Code);
        await Assert.ThrowsAsync<CaughtException>(() => _tickets.GetPagingByExpression(1, 10, x => true, new ForeignSort()));

        var update = await Assert.ThrowsAsync<CaughtException>(() => _tickets.UpdateOne(x => true, new ForeignUpdate()));
        Assert.Equal("UPDATE", update.Code);
    }
}
