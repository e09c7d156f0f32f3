using DorleTor;
using DorleTor.Attributes;
using DorleTor.Controllers;
using DorleTor.Entities;
using DorleTor.Requests;
using DorleTor.Services;
using DorleTor.Services.Abstractions;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;

namespace Example;

public class Category : BaseEntity
{
}

public class Product : BaseEntity
{
    public string CategoryCode { get; set; } = string.Empty;
}

public class ProductView : Product
{
    [ReferenceFor("categories", "CategoryCode", "Code", "Category")]
    public Category Category { get; set; }
}

public class CategoryService(IServiceProvider provider) : MongoService<Category>(provider)
{
}

public class ProductService(IServiceProvider provider) : MongoService<Product, ProductView>(provider)
{
    protected override IAggregateFluent<ProductView> ConvertToViewAggregate(IAggregateFluent<Product> mappings)
        => mappings.As<ProductView>().Include(x => x.Category);
}

public class CategoryAction : EmptyActionRequest<Category>
{
    public string Code { get; set; }
    public string Name { get; set; }

    /// <summary>
    /// Code is written only when the record is inserted, so an update never changes it. A null code
    /// is stored as an empty string.
    /// </summary>
    public override IUpdateExpression<Category> ToExpression(IBaseService<Category> service)
        => base.ToExpression(service)
            .SetOnInsert(x => x.Code, Code ?? string.Empty)
            .Set(x => x.Name, Name);
}

public class ProductAction : EmptyActionRequest<Product>
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string CategoryCode { get; set; }

    /// <summary>
    /// As for categories, the code is fixed at insert, while Name and CategoryCode are overwritten
    /// on every write, null included.
    /// </summary>
    public override IUpdateExpression<Product> ToExpression(IBaseService<Product> service)
        => base.ToExpression(service)
            .SetOnInsert(x => x.Code, Code ?? string.Empty)
            .Set(x => x.Name, Name)
            .Set(x => x.CategoryCode, CategoryCode);
}

[ApiController]
[Route("api/categories")]
public class CategoryController(IServiceProvider provider)
    : BaseController<Category, DefaultFilterRequest<Category>, CategoryAction>(provider)
{
}

[ApiController]
[Route("api/products")]
[FeatureCode("01")]
public class ProductController(IServiceProvider provider)
    : BaseController<Product, ProductView, DefaultFilterRequest<Product>, ProductAction>(provider)
{
}
