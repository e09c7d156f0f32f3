/*
 * Defines the MongoDB document shape shared by entities: a string id generated as an ObjectId,
 * naming, status and audit fields, plus a computed search text stored under __text. CodeGenerate
 * adds a counter and ignores unknown stored fields, while FetchResult pairs a list of models with
 * a total count.
 */
using DorleTor.Entities.Abstractions;
using DorleTor.Serializers;
using Brostech;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.IdGenerators;
using Newtonsoft.Json;

namespace DorleTor.Entities;

public class BaseEntity : IEntity
{
	[BsonId(IdGenerator = typeof(StringObjectIdGenerator))]
	[BsonSerializer(typeof(StringObjectIdSerializer))]
	public string Id { get; set; } = string.Empty;

	[BsonIgnoreIfNull]
	[BsonIgnoreIfDefault]
	public virtual string Name { get; set; }

	[BsonIgnoreIfNull]
	[BsonIgnoreIfDefault]
	public virtual string Description { get; set; }

	public virtual string Code { get; set; } = string.Empty;
	
	public string Status { get; set; } = string.Empty;
	
	[BsonIgnoreIfNull]
	[BsonIgnoreIfDefault]
	public string CreatedBy { get; set; }

	public DateTime CreatedDate { get; set; }

	[BsonIgnoreIfNull]
	[BsonIgnoreIfDefault]
	public string LastModifiedBy { get; set; }

	public DateTime LastModified { get; set; }
	
	[JsonIgnore]
	[BsonElement("__text")]
	public virtual string Text => (Code + " " + Name).RemoveDiacritics(true).NormalizeString().ToLower().Trim();
}

[BsonIgnoreExtraElements]
public class CodeGenerate : BaseEntity
{
	public long Count { get; set; }
}

public class FetchResult<T>
{
	public long Count { get; set; }
	public List<T> Models { get; set; } = new ();
}
