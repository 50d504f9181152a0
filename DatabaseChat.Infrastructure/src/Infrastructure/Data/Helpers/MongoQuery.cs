/*
 * Runs a read-only find, aggregate or document count against one MongoDB collection and flattens
 * the returned documents into a QueryResult of columns and rows. ExecuteAsync first hands the
 * request to ParseStatement. When Operation holds a shell statement starting with db.,
 * ParseStatement fills Collection, Operation and the other parts from that text, using
 * FindClosingParenthesis to locate each call's arguments. Otherwise the parts already set are used
 * as given. ToQueryResult is a separate step applied to the documents ExecuteAsync returns.
 */
using DatabaseChat.Infrastructure.Data.SqlValidation.Results;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace DatabaseChat.Infrastructure.Data.Helpers;

/// <summary>
/// Operation holds either an operation name or a whole db. statement, and ExecuteAsync rewrites a
/// statement into the other properties of this same object.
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

    public List<BsonDocument> Pipeline { get; set; } = [];
}

/// <summary>
/// Runs one read-only MongoDB request on a database: either the parts of a MongoQuery, or a mongosh
/// statement in Operation such as db.orders.find({ status: "A" }).sort({ name: 1 }).limit(10).
/// </summary>
public sealed class MongoQueryHelper
{
    private readonly IMongoDatabase _database;

    public MongoQueryHelper(string serverType, string connectionString, string databaseName)
    {
        SourceType = serverType;
        _database = new MongoClient(connectionString).GetDatabase(databaseName);
    }

    public string SourceType { get; }

    public async Task<List<BsonDocument>> ExecuteAsync(MongoQuery request, CancellationToken ct = default)
    {
        // Parsing must come first, because a statement sets Collection and replaces Operation with
        // the bare operation name.
        ParseStatement(request);
        var collection = _database.GetCollection<BsonDocument>(request.Collection);

        switch (request.Operation)
        {
            case "find":
                // A missing filter becomes an empty document, which matches every document.
                var find = collection.Find(request.Filter ?? new BsonDocument());
                if (request.Projection is not null) find = find.Project<BsonDocument>(request.Projection);
                if (request.Sort is not null) find = find.Sort(request.Sort);
                if (request.Skip is not null) find = find.Skip(request.Skip);
                // These calls only set find options, so the server sorts, then skips, then limits,
                // whatever their order here.
                if (request.Limit is not null) find = find.Limit(request.Limit);
                return await find.ToListAsync(ct);
            // Only each stage's top-level key is checked for $out and $merge.
            case "aggregate":
                // $out and $merge write their results into a collection.
                if (request.Pipeline.Any(stage => stage.Contains("$out") || stage.Contains("$merge")))
                    throw new NotSupportedException("Only read-only MongoDB pipelines are allowed.");
                return await (await collection.AggregateAsync<BsonDocument>(request.Pipeline, cancellationToken: ct)).ToListAsync(ct);
            case "countDocuments":
                var count = await collection.CountDocumentsAsync(request.Filter ?? new BsonDocument(), cancellationToken: ct);
                // Wrapping the count in a one-field document gives every operation the same return
                // shape.
                return [new BsonDocument("count", count)];
            default:
                throw new NotSupportedException($"MongoDB operation '{request.Operation}' is not supported; only find, findOne, aggregate and countDocuments are.");
        }
    }

    /// <summary>
    /// Columns are the top-level field names in the order first seen; nested documents and arrays
    /// become their JSON text.
    /// </summary>
    public QueryResult ToQueryResult(List<BsonDocument> documents)
    {
        var result = new QueryResult();
        foreach (var document in documents)
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in document.Elements)
            {
                if (!result.Columns.Contains(element.Name)) result.Columns.Add(element.Name);
                var value = element.Value;
                // Null, booleans, 32- and 64-bit integers, doubles, strings and valid dates become
                // .NET values. Other types, such as ObjectId, decimal, documents and arrays,
                // become their ToString text.
                row[element.Name] = value.IsBsonNull ? null
                    : value.IsBoolean || value.IsInt32 || value.IsInt64 || value.IsDouble || value.IsString || value.IsValidDateTime
                        ? BsonTypeMapper.MapToDotNetValue(value)
                        : value.ToString();
            }
            result.Rows.Add(row);
        }
        return result;
    }

    // Splits "db.<collection>.<operation>(args).<modifier>(args)..." into the request's parts.
    // Arguments are read as one shell-syntax array, so unquoted names and ISODate(...) work.
    private static void ParseStatement(MongoQuery request)
    {
        // Trailing semicolons are dropped, and text not starting with db. is left to the
        // structured path.
        var text = request.Operation.Trim().TrimEnd(';').Trim();
        if (!text.StartsWith("db.", StringComparison.Ordinal))
            return;

        var position = 3;
        var first = true;
        while (position < text.Length)
        {
            var open = text.IndexOf('(', position);
            if (open < 0)
                throw new FormatException("The MongoDB statement could not be read: " + text);
            // The first name still holds the collection, as in orders.find, while later names
            // arrive as .sort and lose the dot.
            var name = text[position..open].Trim().TrimStart('.');
            var close = FindClosingParenthesis(text, open);
            // Bracketing the argument text parses all arguments at once: ({ qty: 5 }, { name: 1 })
            // gives a two-element array, and () gives an empty one.
            var args = BsonSerializer.Deserialize<BsonArray>("[" + text[(open + 1)..close] + "]");
            position = close + 1;

            // getCollection('orders') only names the collection, so first stays true and the
            // following call becomes the operation.
            if (first && name == "getCollection")
            {
                request.Collection = args[0].AsString;
                continue;
            }
            if (first)
            {
                // Splitting at the last dot keeps a dotted collection name whole, so
                // db.system.users.find reads collection system.users.
                var dot = name.LastIndexOf('.');
                if (dot > 0)
                {
                    request.Collection = name[..dot];
                    name = name[(dot + 1)..];
                }
                // findOne runs as find with limit 1, and a later .limit(n) replaces that 1.
                request.Operation = name == "findOne" ? "find" : name;
                if (name == "findOne") request.Limit = 1;
                if (name == "aggregate" && args.Count > 0)
                    request.Pipeline = args[0].AsBsonArray.Select(stage => stage.AsBsonDocument).ToList();
                else if (args.Count > 0)
                    request.Filter = args[0].AsBsonDocument;
                if (name != "aggregate" && args.Count > 1)
                    request.Projection = args[1].AsBsonDocument;
                first = false;
                continue;
            }

            switch (name)
            {
                case "sort": request.Sort = args[0].AsBsonDocument; break;
                case "projection": request.Projection = args[0].AsBsonDocument; break;
                case "skip": request.Skip = args[0].ToInt32(); break;
                case "limit": request.Limit = args[0].ToInt32(); break;
            }
        }
    }

    /// <summary>
    /// Counts nesting from the opening parenthesis and ignores parentheses inside quoted text,
    /// where a backslash skips the next character. In ({ a: "x)" }) the quoted ) is passed over and
    /// the last one is returned.
    /// </summary>
    private static int FindClosingParenthesis(string text, int open)
    {
        var depth = 0;
        char? quote = null;
        for (var i = open; i < text.Length; i++)
        {
            var c = text[i];
            if (quote is not null)
            {
                if (c == '\\') i++;
                else if (c == quote) quote = null;
            }
            else if (c is '"' or '\'') quote = c;
            else if (c == '(') depth++;
            else if (c == ')' && --depth == 0) return i;
        }
        throw new FormatException("The MongoDB statement has an unclosed parenthesis: " + text);
    }
}
