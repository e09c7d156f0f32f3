/*
 * Maps a string property to BSON, always writing a BSON string and reading back either an ObjectId
 * or a string.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace DorleTor.Serializers;

public class StringObjectIdSerializer : SerializerBase<string>
{
    public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, string value)
    {
        context.Writer.WriteString(value);
    }

    public override string Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
    {
        var bsonType = context.Reader.CurrentBsonType;
        // ObjectId values become their hex text through ToString; any other BSON type is read with
        // ReadString.
        return bsonType switch
        {
            BsonType.ObjectId => context.Reader.ReadObjectId().ToString(),
            _ => context.Reader.ReadString()
        };
    }
}
