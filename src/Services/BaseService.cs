/*
 * A base for services that stamps audit fields on BaseEntity objects before insert or replace,
 * taking the user name from the current HTTP request's preferred_username claim.
 */
using Brostech;
using Brostech.Exceptions;
using DorleTor.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Security.Claims;

namespace DorleTor.Services
{
    public class BaseService
    {
        private readonly IHttpContextAccessor _accessor;

        protected BaseService(IServiceProvider provider)
        {
            // Resolving the accessor here makes construction fail if IHttpContextAccessor is not
            // registered.
            _accessor = provider.GetRequiredService<IHttpContextAccessor>();
        }

        protected virtual void PrepareInsertModel<T>(T entity) where T : BaseEntity
        {
            entity.CreatedBy = GetUser();
            entity.CreatedDate = DateTime.Now;
            // LastModified is also set on insert, though the two DateTime.Now reads are separate
            // calls and may differ slightly.
            entity.LastModified = DateTime.Now;
        }

        protected virtual void PrepareReplaceModel<T>(T entity) where T : BaseEntity
        {
            entity.LastModifiedBy = GetUser();
            entity.LastModified = DateTime.Now;
        }

        protected virtual string GetUser()
        {
            try
            {
                // Gives an empty string, never null, when there is no request, no user or no such
                // claim.
                return _accessor.HttpContext?.User?.FindFirstValue("preferred_username") ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
