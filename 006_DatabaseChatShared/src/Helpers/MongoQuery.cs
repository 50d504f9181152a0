using MongoDB.Bson;

namespace DatabaseChat.Shared.Helpers;

/// <summary>
/// Describes one document-database operation on a named collection; the optional parts stay null
/// when they are not used.
/// </summary>
public sealed class MongoQuery
{
    public string Operation { get; set; } = string.Empty;

    public string Collection { get; set; } = string.Empty;

    public BsonDocument? Filter { get; set; }

    public BsonDocument? Projection { get; set; }

    public BsonDocument? Sort { get; set; }

    public int? Skip { get; set; }

    public int? Limit { get; set; }

    /// <summary>
    /// Starts empty, not null.
    /// </summary>
    public List<BsonDocument> Pipeline { get; set; } = [];
}
