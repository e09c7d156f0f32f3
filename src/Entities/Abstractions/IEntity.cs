/*
 * Declares the members that implementing entity types share: identifiers, name and description,
 * audit users and dates, status and a get-only Text.
 */
using System;

namespace DorleTor.Entities.Abstractions;

public interface IEntity
{
    string Id { get; set; }
    string Code { get; set; }
    string Name { get; set; }
    string Description { get; set; }
    string CreatedBy { get; set; }
    string LastModifiedBy { get; set; }
    DateTime CreatedDate { get; set; }
    DateTime LastModified { get; set; }
    string Status { get; set; }
    string Text { get; }
}
