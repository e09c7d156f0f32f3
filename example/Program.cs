using DorleTor;
using DorleTor.Entities;
using DorleTor.Requests;
using Example;
using FluentValidation;
using MongoDB.Driver;

var builder = WebApplication.CreateBuilder(args);
builder.ConfigureDorleTor();

// One collection a record type, and the library's code counters.
var database = new MongoClient(builder.Configuration.GetConnectionString("Mongo")).GetDatabase(builder.Configuration["Database"]);
builder.Services.AddSingleton(database.GetCollection<Category>("categories"));
builder.Services.AddSingleton(database.GetCollection<Product>("products"));
builder.Services.AddSingleton(database.GetCollection<CodeGenerate>("code_generates"));

// Only the category filter has a validator. Product searches find none and run on unvalidated
// input.
builder.Services.AddSingleton<IValidator<DefaultFilterRequest<Category>>, EmptyFilterRequestRecordValidation<Category>>();
builder.Services.AddControllers();

var app = builder.Build();
app.MapControllers();
app.Run();

public partial class Program
{
}
