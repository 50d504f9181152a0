// LlmStandIn: a stand-in for an AI provider, for local runs and tests. It runs no language model.
// It answers the three wire formats DatabaseChat speaks, each answer computed from the request:
//   OpenAI-compatible  POST {base}/chat/completions   (OpenAI SDK: Endpoint = http://127.0.0.1:11434/v1)
//   Anthropic          POST {base}/v1/messages        (ANTHROPIC_BASE_URL=http://127.0.0.1:11434)
//   Ollama             POST /api/chat                 (Ollama's default address, http://localhost:11434)
// A request that offers tools gets the next tool call from the conversation so far: get_schema, then
// generate_sql (or SQL built here when that tool is not offered), validate_sql, execute_sql with the
// id validate_sql returned, then a final text stating the rows; a failed tool ends with a text saying so.
// A request without tools gets SQL built from the schema text and the question in its prompt.
// Start: dotnet run --project stubs/LlmStandIn [-- --urls http://127.0.0.1:11434]

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:11434");
var app = builder.Build();

// Every POST path reaches this handler, and no API key or authorization header is read, whereas
// the OpenAI and Anthropic APIs refuse a request without a valid key.
app.MapPost("/{**path}", async (HttpContext http, string path) =>
{
    var body = await new StreamReader(http.Request.Body).ReadToEndAsync();
    // The body is parsed unchecked: text that is not a JSON object throws, so the request fails
    // with a server error, where the real services answer 400 with an error object.
    var request = JsonNode.Parse(body)!.AsObject();
    var format = path.TrimEnd('/') switch
    {
        var p when p.EndsWith("chat/completions") => Wire.OpenAi,
        var p when p.EndsWith("v1/messages") => Wire.Anthropic,
        "api/chat" => Wire.Ollama,
        _ => (Wire?)null
    };
    if (format is null)
    {
        return Results.NotFound(new { error = $"No provider route at /{path}." });
    }

    var conversation = Conversation.Read(request, format.Value);
    // Sampling settings such as temperature are never read, so a given conversation always leads
    // to the same step; only the generated ids and timestamps differ between answers.
    var reply = Agent.Next(conversation);
    app.Logger.LogInformation("{Format} request, {Count} message(s): {Reply}", format, conversation.Turns.Count,
        reply.Call is { } c ? $"tool call {c.Name} {c.Args.ToJsonString()}" : reply.Text);
    // Token counts are a guess of four characters per token over the raw body and the reply, not
    // counts from a model's tokenizer as the providers report them; for example, a 400-character
    // body gives 100 prompt tokens.
    var promptTokens = body.Length / 4;
    var completionTokens = ((reply.Text ?? "").Length + (reply.Call?.Args.ToJsonString().Length ?? 0)) / 4;
    // Any model name is accepted and echoed back, while the real services answer an unknown model
    // with a not-found error.
    var model = (string?)request["model"] ?? "stand-in";
    // The stream field is not read, so one JSON body always comes back, while Ollama's /api/chat
    // streams line-delimited chunks unless stream is false, and OpenAI and Anthropic send
    // server-sent events when stream is true.
    return Results.Json(Conversation.Write(format.Value, reply, model, promptTokens, completionTokens));
});

app.Run();

enum Wire { OpenAi, Anthropic, Ollama }

sealed record ToolCall(string Id, string Name, JsonObject Args);

sealed record Turn(string Role, string Text, List<ToolCall> Calls, string? CallId = null);

sealed record Reply(string? Text, ToolCall? Call);

/// <summary>Reads each wire format into one list of turns, and writes a reply back in that format.</summary>
sealed record Conversation(List<Turn> Turns, HashSet<string> Tools)
{
    /// <summary>
    /// Only the fields this stub uses are read and none is validated, so an Anthropic request
    /// without max_tokens, which the Messages API rejects, is still answered here.
    /// </summary>
    public static Conversation Read(JsonObject request, Wire wire)
    {
        var turns = new List<Turn>();
        var tools = new HashSet<string>();
        foreach (var tool in request["tools"]?.AsArray() ?? [])
        {
            var name = (string?)(tool?["function"]?["name"] ?? tool?["name"]);
            if (name is not null) tools.Add(name);
        }

        if (wire == Wire.Anthropic && request["system"] is { } system)
        {
            turns.Add(new Turn("system", TextOf(system), []));
        }

        foreach (var message in request["messages"]?.AsArray() ?? [])
        {
            var role = (string?)message?["role"] ?? "user";
            var content = message?["content"];
            if (wire == Wire.Anthropic && content is JsonArray blocks)
            {
                // Anthropic carries tool calls and tool results as content blocks.
                var calls = new List<ToolCall>();
                foreach (var block in blocks)
                {
                    switch ((string?)block?["type"])
                    {
                        case "tool_use":
                            calls.Add(new ToolCall((string)block!["id"]!, (string)block["name"]!, ArgsOf(block["input"])));
                            break;
                        case "tool_result":
                            turns.Add(new Turn("tool", TextOf(block!["content"]), [], (string?)block["tool_use_id"]));
                            break;
                    }
                }

                var text = string.Concat(blocks.Where(b => (string?)b?["type"] == "text").Select(b => (string?)b!["text"]));
                if (calls.Count > 0 || text.Length > 0 || role == "assistant")
                {
                    turns.Add(new Turn(role, text, calls));
                }

                continue;
            }

            var toolCalls = (message?["tool_calls"]?.AsArray() ?? [])
                .Select((tc, i) => new ToolCall(
                    (string?)tc?["id"] ?? $"call-{i}",
                    (string)tc!["function"]!["name"]!,
                    ArgsOf(tc["function"]!["arguments"])))
                .ToList();
            turns.Add(new Turn(role, TextOf(content), toolCalls, (string?)message?["tool_call_id"]));
        }

        return new Conversation(turns, tools);
    }

    public static object Write(Wire wire, Reply reply, string model, int promptTokens, int completionTokens)
    {
        var id = Guid.NewGuid().ToString("N");
        var call = reply.Call;
        return wire switch
        {
            Wire.OpenAi => new
            {
                id = "chatcmpl-" + id,
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model,
                choices = new[]
                {
                    new
                    {
                        // The request's n parameter is ignored: exactly one choice always comes
                        // back, where OpenAI returns n of them.
                        index = 0,
                        message = new
                        {
                            role = "assistant",
                            content = reply.Text,
                            tool_calls = call is null
                                ? null
                                : new[] { new { id = call.Id, type = "function", function = new { name = call.Name, arguments = call.Args.ToJsonString() } } }
                        },
                        finish_reason = call is null ? "stop" : "tool_calls"
                    }
                },
                usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = promptTokens + completionTokens }
            },
            Wire.Anthropic => new
            {
                id = "msg_" + id,
                type = "message",
                role = "assistant",
                model,
                content = call is null
                    ? new object[] { new { type = "text", text = reply.Text } }
                    : new object[] { new { type = "tool_use", id = call.Id, name = call.Name, input = call.Args } },
                stop_reason = call is null ? "end_turn" : "tool_use",
                stop_sequence = (string?)null,
                usage = new { input_tokens = promptTokens, output_tokens = completionTokens }
            },
            _ => new
            {
                model,
                created_at = DateTime.UtcNow.ToString("O"),
                message = new
                {
                    role = "assistant",
                    content = reply.Text ?? "",
                    tool_calls = call is null ? null : new[] { new { id = call.Id, function = new { name = call.Name, arguments = call.Args } } }
                },
                done = true,
                done_reason = "stop",
                prompt_eval_count = promptTokens,
                eval_count = completionTokens
            }
        };
    }

    // Content is a string, or a list of parts/blocks whose text is joined.
    static string TextOf(JsonNode? content) => content switch
    {
        JsonValue value => (string?)value ?? "",
        JsonArray parts => string.Concat(parts.Select(p => p is JsonValue v ? (string?)v : (string?)p?["text"])),
        _ => ""
    };

    // OpenAI sends arguments as a JSON string; Anthropic and Ollama as an object.
    static JsonObject ArgsOf(JsonNode? args) => args switch
    {
        JsonValue value when JsonNode.Parse((string?)value is { Length: > 0 } s ? s : "{}") is JsonObject o => o,
        JsonObject o => (JsonObject)o.DeepClone(),
        _ => new JsonObject()
    };
}

/// <summary>Picks the next step of the tool loop, or the final text, from the conversation so far.</summary>
static class Agent
{
    public static Reply Next(Conversation conversation)
    {
        var goal = conversation.Turns.FirstOrDefault(t => t.Role == "user" && t.Text.Length > 0)?.Text ?? "";
        if (conversation.Tools.Count == 0 || !conversation.Tools.Contains("get_schema"))
        {
            return new Reply(SqlBuilder.AnswerPrompt(string.Join("\n\n", conversation.Turns.Select(t => t.Text))), null);
        }

        // Pair each tool result with the call it answers: by id where the format has one, else in order.
        var steps = new List<(ToolCall Call, string Result)>();
        var pending = new List<ToolCall>();
        foreach (var turn in conversation.Turns)
        {
            if (turn.Role == "assistant")
            {
                pending = [.. turn.Calls];
            }
            else if (turn.Role == "tool" && (pending.FirstOrDefault(c => c.Id == turn.CallId) ?? pending.FirstOrDefault()) is { } call)
            {
                pending.Remove(call);
                steps.Add((call, turn.Text));
            }
        }

        if (steps.Count == 0)
        {
            return Call("get_schema", new JsonObject());
        }

        var (last, result) = steps[^1];
        var purpose = "Answer: " + (goal.Length > 80 ? goal[..80] : goal);
        switch (last.Name)
        {
            case "get_schema":
                var schema = Schema.FromToolJson(result);
                if (schema is null)
                {
                    return Final($"get_schema failed, so no query was run: {Short(result)}");
                }

                if (schema.Count == 0)
                {
                    return Final("get_schema found no tables on this connection, so there is nothing to query.");
                }

                if (SqlBuilder.PickTable(schema, goal) is not { } table)
                {
                    return Final($"No table named in the question is among the tables get_schema listed ({string.Join(", ", schema.Select(t => t.Name))}), so no query was run.");
                }

                // A large schema lists columns only for the tables asked for by name.
                var asked = last.Args["tableNames"]?.AsArray().Select(n => (string?)n).ToList() ?? [];
                if (table.Columns.Count == 0 && !asked.Contains(table.Name))
                {
                    return Call("get_schema", new JsonObject { ["tableNames"] = new JsonArray(table.Name) });
                }

                if (conversation.Tools.Contains("generate_sql"))
                {
                    return Call("generate_sql", new JsonObject { ["naturalLanguageQuery"] = goal, ["schema"] = Schema.ToText(schema) });
                }

                return Call("validate_sql", new JsonObject { ["sql"] = SqlBuilder.Build(schema, goal, SqlBuilder.GuessDialect(schema)), ["purpose"] = purpose });

            case "generate_sql":
                var sql = result.Trim();
                return SqlBuilder.IsSql(sql)
                    ? Call("validate_sql", new JsonObject { ["sql"] = sql, ["purpose"] = purpose })
                    : Final($"generate_sql returned no SQL, so no query was run: {Short(result)}");

            case "validate_sql":
                var validation = TryParse(result);
                if (validation?["isValid"]?.GetValueKind() == JsonValueKind.True && (string?)validation["validatedQueryId"] is { } queryId)
                {
                    return Call("execute_sql", new JsonObject { ["validatedQueryId"] = queryId });
                }

                var reasons = validation is null
                    ? Short(result)
                    : string.Join("; ", new[] { (string?)validation["structuralError"] }
                        .Concat(validation["errors"]?.AsArray().Select(e => (string?)e) ?? [])
                        .Where(e => !string.IsNullOrWhiteSpace(e)));
                return Final($"The SQL did not pass validate_sql, so it was not run: {(reasons.Length > 0 ? reasons : Short(result))}");

            case "execute_sql":
                var execution = TryParse(result);
                if (execution?["rowCount"] is null)
                {
                    return Final($"execute_sql failed: {Short(result)}");
                }

                var ran = steps.LastOrDefault(s => s.Call.Name == "validate_sql").Call?.Args["sql"];
                return Final(DescribeRows(execution) + (ran is null ? "" : $" Query: {ran}"));

            default:
                return Final($"{last.Name} returned: {Short(result)}");
        }
    }

    static string DescribeRows(JsonObject execution)
    {
        var rowCount = (int)execution["rowCount"]!;
        var columns = execution["columns"]?.AsArray()
            .Select(c => c is JsonObject o ? (string?)(o["name"] ?? o["Name"] ?? o["columnName"]) : (string?)c)
            .ToList() ?? [];
        var rows = execution["preview"]?.AsArray() ?? [];
        var lines = rows.Select(row => row switch
        {
            JsonObject o => string.Join(", ", o.Select(p => $"{p.Key} = {Value(p.Value)}")),
            JsonArray a => string.Join(", ", a.Select((v, i) => i < columns.Count ? $"{columns[i]} = {Value(v)}" : Value(v))),
            _ => Value(row)
        }).ToList();
        var text = $"The query returned {rowCount} row{(rowCount == 1 ? "" : "s")}";
        if (lines.Count > 0)
        {
            text += (lines.Count < rowCount ? $"; the first {lines.Count}: " : ": ") + string.Join("; ", lines);
        }

        return text + ((bool?)execution["wasTruncated"] == true ? " (the result was truncated)." : ".");
    }

    static string Value(JsonNode? v) => v is null ? "NULL" : v is JsonValue value && value.GetValueKind() == JsonValueKind.String ? (string)value! : v.ToJsonString();

    static JsonObject? TryParse(string json)
    {
        try { return JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
    }

    static string Short(string text) => text.Length > 400 ? text[..400] + "..." : text;

    static Reply Final(string text) => new(text, null);

    static Reply Call(string name, JsonObject args) => new(null, new ToolCall("call_" + Guid.NewGuid().ToString("N")[..24], name, args));
}

sealed record Column(string Name, string Type);

sealed record Table(string? Schema, string Name, List<Column> Columns);

/// <summary>Reads tables and columns from get_schema's JSON, or from schema text in a prompt.</summary>
static partial class Schema
{
    public static List<Table>? FromToolJson(string json)
    {
        JsonObject? root;
        try { root = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
        if (root?["tables"] is not JsonArray tables)
        {
            return null;
        }

        var columns = root["columns"] as JsonObject;
        return tables.Select(t =>
        {
            var name = (string)t!["tableName"]!;
            var cols = (columns?[name] as JsonArray ?? [])
                .Select(c => new Column((string)c!["columnName"]!, (string?)c["dataType"] ?? ""))
                .ToList();
            return new Table((string?)t["schemaName"], name, cols);
        }).ToList();
    }

    /// <summary>One line per table, e.g. public.orders(id integer, total numeric).</summary>
    public static string ToText(List<Table> tables) => string.Join("\n", tables.Select(t =>
        $"{(string.IsNullOrEmpty(t.Schema) ? "" : Ident(t.Schema) + ".")}{Ident(t.Name)}({string.Join(", ", t.Columns.Select(c => $"{Ident(c.Name)} {c.Type}".Trim()))})"));

    static string Ident(string name) => WordRegex().IsMatch(name) ? name : $"\"{name}\"";

    /// <summary>
    /// Accepts get_schema JSON, "[CREATE TABLE] name(col type, ...)" and "name: col, col" lines;
    /// rest is the text left once these are taken out.
    /// </summary>
    public static List<Table> FromText(string text, out string rest)
    {
        int start = text.IndexOf('{'), last = text.LastIndexOf('}');
        if (text.Contains("\"tables\"") && start >= 0 && FromToolJson(text[start..(last + 1)]) is { } fromJson)
        {
            rest = text[..start] + " " + text[(last + 1)..];
            return fromJson;
        }

        var tables = new List<Table>();
        var taken = text.ToCharArray();
        void Take(int from, int to) => Array.Fill(taken, ' ', from, to - from);
        var lastEnd = -1;
        foreach (Match m in TableOpenRegex().Matches(text))
        {
            if (m.Index < lastEnd) continue;
            // Find the matching close paren so types such as numeric(10,2) stay inside.
            int depth = 0, i = m.Index + m.Length - 1, end = -1;
            for (; i < text.Length && end < 0; i++)
            {
                depth += text[i] == '(' ? 1 : text[i] == ')' ? -1 : 0;
                if (depth == 0) end = i;
            }

            lastEnd = end;
            if (end > 0 && Add(tables, m.Groups["name"].Value, SplitTopLevel(text[(m.Index + m.Length)..end]))) Take(m.Index, end + 1);
        }

        foreach (Match m in ColonLineRegex().Matches(text))
        {
            if (Add(tables, m.Groups["name"].Value, SplitTopLevel(m.Groups["cols"].Value))) Take(m.Index, m.Index + m.Length);
        }

        rest = new string(taken);
        return tables;
    }

    static bool Add(List<Table> tables, string qualifiedName, List<string> items)
    {
        var parts = IdentRegex().Matches(qualifiedName).Select(p => Unquote(p.Value)).ToList();
        var name = parts[^1];
        if (NotTables.Contains(name.ToLowerInvariant()) || tables.Any(t => t.Name == name))
        {
            return false;
        }

        var columns = items
            .Select(item => ColumnRegex().Match(item))
            .Where(c => c.Success && !NotColumns.Contains(c.Groups["col"].Value.ToLowerInvariant()))
            .Select(c => new Column(Unquote(c.Groups["col"].Value), c.Groups["type"].Value.Trim()))
            .ToList();
        if (columns.Count > 0)
        {
            tables.Add(new Table(parts.Count > 1 ? parts[^2] : null, name, columns));
        }

        return columns.Count > 0;
    }

    static List<string> SplitTopLevel(string text)
    {
        var items = new List<string>();
        int depth = 0, from = 0;
        for (var i = 0; i < text.Length; i++)
        {
            depth += text[i] == '(' ? 1 : text[i] == ')' ? -1 : 0;
            if (text[i] == ',' && depth == 0)
            {
                items.Add(text[from..i]);
                from = i + 1;
            }
        }

        items.Add(text[from..]);
        return items;
    }

    static string Unquote(string id) => id.Trim('"', '[', ']', '`');

    static readonly HashSet<string> NotTables = ["count", "sum", "avg", "min", "max", "varchar", "nvarchar", "char", "numeric", "decimal", "values", "in", "exists", "cast", "coalesce", "over", "top", "e.g", "eg"];

    static readonly HashSet<string> NotColumns = ["primary", "foreign", "constraint", "unique", "check", "key", "index"];

    const string Ident1 = """(?:"[^"]+"|\[[^\]]+\]|`[^`]+`|[A-Za-z_][\w$]*)""";

    [GeneratedRegex(@"(?:create\s+table\s+)?(?<name>" + Ident1 + @"(?:\." + Ident1 + @")?)\s*\(", RegexOptions.IgnoreCase)]
    private static partial Regex TableOpenRegex();

    [GeneratedRegex(@"^[ \t]*(?:table[ \t]+)?(?<name>" + Ident1 + @"(?:\." + Ident1 + @")?)[ \t]*:[ \t]*(?<cols>[^\r\n(]+)$", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex ColonLineRegex();

    [GeneratedRegex(@"^\s*(?<col>" + Ident1 + @")(?<type>(?:\s.*)?)$", RegexOptions.Singleline)]
    private static partial Regex ColumnRegex();

    [GeneratedRegex(Ident1)]
    private static partial Regex IdentRegex();

    [GeneratedRegex(@"^[A-Za-z_]\w*$")]
    private static partial Regex WordRegex();
}

/// <summary>Builds one SELECT from a table and columns that the schema names and the words of the question.</summary>
static partial class SqlBuilder
{
    /// <summary>
    /// A prompt built by the SQL generation prompt has Schema, Source query and Target database
    /// sections; any other prompt is read whole for both the schema and the question.
    /// </summary>
    public static string AnswerPrompt(string prompt)
    {
        var sections = SectionsRegex().Match(prompt);
        var schemaText = sections.Success ? sections.Groups["schema"].Value : prompt;
        var question = sections.Success ? sections.Groups["query"].Value.Trim() : prompt;
        if (IsSql(question))
        {
            // The source query is SQL already: it goes back unchanged.
            return question;
        }

        var tables = Schema.FromText(schemaText, out var rest);
        question = sections.Success ? question : rest.Trim();
        if (tables.Count == 0)
        {
            return $"No table and columns were found in the request to build SQL from. The request was: {(question.Length > 200 ? question[..200] + "..." : question)}";
        }

        var target = TargetRegex().Match(prompt);
        return Build(tables, question, target.Success ? target.Groups[1].Value.Trim() : GuessDialect(tables));
    }

    public static bool IsSql(string text) => SqlStartRegex().IsMatch(text);

    public static string GuessDialect(List<Table> tables) =>
        tables.Any(t => string.Equals(t.Schema, "dbo", StringComparison.OrdinalIgnoreCase)) ? "sqlserver" : "postgresql";

    public static Table? PickTable(List<Table> tables, string question)
    {
        var words = Words(question);
        // A table whose whole name is in the question (e.g. "order items" for order_items) beats one
        // that only shares a word with it; ties go to the one named first in the question.
        return tables
            .Select(t => (t, at: (uint)words.IndexOf(Words(t.Name).FirstOrDefault() ?? ""), score: Phrases(words).Contains(string.Concat(Words(t.Name))) ? 100 + Words(t.Name).Count : Words(t.Name).Count(words.Contains)))
            .OrderByDescending(x => x.score).ThenBy(x => x.at).FirstOrDefault(x => x.score > 0).t;
    }

    public static string Build(List<Table> tables, string question, string dialect)
    {
        if (PickTable(tables, question) is not { } table)
        {
            return $"No table named in the question is among the tables of the schema ({string.Join(", ", tables.Select(t => t.Name))}), so no SQL was written.";
        }

        var d = dialect.Trim().ToLowerInvariant();
        var words = Words(question);
        // Words that named the table are not read again as column names.
        var rest = words.Except(Words(table.Name)).ToList();
        var restPhrases = Phrases(rest);
        var picked = table.Columns
            .Where(c => restPhrases.Contains(string.Concat(Words(c.Name))) || Words(c.Name).Any(w => w.Length > 2 && rest.Contains(w)))
            .ToList();

        var lower = question.ToLowerInvariant();
        var topMatch = TopRegex().Match(lower);
        int? limit = topMatch.Success ? int.Parse(topMatch.Groups["n1"].Success ? topMatch.Groups["n1"].Value : topMatch.Groups["n2"].Value) : null;
        var ascending = Regex.IsMatch(lower, @"\b(smallest|lowest|least|bottom|cheapest|oldest)\b");

        // "per X", "by X", "for each X": group by the column X names.
        var groupBy = GroupRegex().Matches(lower)
            .Select(m => Words(m.Groups[1].Value))
            .Where(g => g.Count > 0)
            .SelectMany(g => table.Columns.Where(c => string.Concat(Words(c.Name)) == string.Concat(g) || Words(c.Name).Contains(g[0])))
            .FirstOrDefault();
        var measure = picked.FirstOrDefault(c => c != groupBy && IsNumeric(c.Type)) ?? picked.FirstOrDefault(c => IsNumeric(c.Type)) ?? picked.FirstOrDefault(c => c != groupBy);
        var aggregate =
            Regex.IsMatch(lower, @"\b(how many|count|number of)\b") ? "COUNT" :
            measure is null || limit is not null ? null :
            Regex.IsMatch(lower, @"\b(average|avg|mean)\b") && IsNumeric(measure.Type) ? "AVG" :
            (Regex.IsMatch(lower, @"\bsum\b") || Regex.IsMatch(lower, @"\btotal\b") && (groupBy is not null || !picked.Any(c => Words(c.Name).Contains("total")))) && IsNumeric(measure.Type) ? "SUM" :
            Regex.IsMatch(lower, @"\b(maximum|max|highest|largest|biggest|latest|newest)\b") ? "MAX" :
            Regex.IsMatch(lower, @"\b(minimum|min|lowest|smallest|earliest|oldest)\b") ? "MIN" : null;

        string Q(string id) => d switch
        {
            "sqlserver" or "sql server" => $"[{id}]",
            "mysql" or "mariadb" => $"`{id}`",
            "snowflake" => id,
            _ => $"\"{id}\""
        };
        string Alias(string prefix, Column? c) => prefix + (c is null ? "" : "_" + Regex.Replace(c.Name, @"\W", "_")).ToLowerInvariant();

        var select = new List<string>();
        if (groupBy is not null && aggregate is not null) select.Add(Q(groupBy.Name));
        if (aggregate == "COUNT") select.Add($"COUNT(*) AS row_count");
        else if (aggregate is not null) select.Add($"{aggregate}({Q(measure!.Name)}) AS {Alias(aggregate.ToLowerInvariant(), measure)}");
        else select.AddRange((picked.Count > 0 ? picked : table.Columns).Select(c => Q(c.Name)));
        if (select.Count == 0) select.Add("*");

        var filters = new List<string>();
        foreach (var column in table.Columns)
        {
            var name = string.Join(@"[\s_]*", Words(column.Name).Select(Regex.Escape));
            var f = Regex.Match(question, $@"\b{name}(?:e?s)?\s+(?:is\s+|was\s+|of\s+)?(?<op>greater than or equal to|less than or equal to|at least|at most|greater than|more than|less than|over|above|after|since|under|below|before|equal to|equals|not|>=|<=|<>|!=|=|>|<)?\s*(?<val>'[^']*'|""[^""]*""|-?\d+(?:\.\d+)?|(?-i:[A-Z]\w*))", RegexOptions.IgnoreCase);
            if (!f.Success) continue;
            var op = f.Groups["op"].Value.ToLowerInvariant() switch
            {
                "greater than" or "more than" or "over" or "above" or "after" or ">" => ">",
                "greater than or equal to" or "at least" or "since" or ">=" => ">=",
                "less than" or "under" or "below" or "before" or "<" => "<",
                "less than or equal to" or "at most" or "<=" => "<=",
                "not" or "<>" or "!=" => "<>",
                _ => "="
            };
            var raw = f.Groups["val"].Value.Trim('\'', '"');
            var value = IsNumeric(column.Type) && double.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out _) ? raw : $"'{raw.Replace("'", "''")}'";
            filters.Add($"{Q(column.Name)} {op} {value}");
        }

        var from = (string.IsNullOrEmpty(table.Schema) ? "" : Q(table.Schema) + ".") + Q(table.Name);
        var sql = "SELECT " + (limit is not null && d is "sqlserver" or "sql server" ? $"TOP {limit} " : limit is not null && d == "firebird" ? $"FIRST {limit} " : "")
            + string.Join(", ", select) + " FROM " + from;
        if (filters.Count > 0) sql += " WHERE " + string.Join(" AND ", filters);
        if (groupBy is not null && aggregate is not null) sql += $" GROUP BY {Q(groupBy.Name)} ORDER BY {Q(groupBy.Name)}";
        else if (limit is not null && measure is not null) sql += $" ORDER BY {Q(measure.Name)}{(ascending ? "" : " DESC")}";
        if (limit is not null && d is "oracle" or "db2") sql += $" FETCH FIRST {limit} ROWS ONLY";
        else if (limit is not null && d is not ("sqlserver" or "sql server" or "firebird")) sql += $" LIMIT {limit}";
        return sql;
    }

    static bool IsNumeric(string type) => Regex.IsMatch(type, "int|num|dec|float|double|real|money|number", RegexOptions.IgnoreCase);

    /// <summary>Lower-case words, camelCase and snake_case split, plural endings dropped.</summary>
    static List<string> Words(string text) => Regex.Split(Regex.Replace(text, "([a-z0-9])([A-Z])", "$1 $2"), "[^A-Za-z0-9]+")
        .Where(w => w.Length > 0)
        .Select(w => w.ToLowerInvariant())
        .Select(w => w.EndsWith("ies") ? w[..^3] + "y" : w.EndsWith("sses") || w.EndsWith("xes") ? w[..^2] : w.EndsWith('s') && !w.EndsWith("ss") && w.Length > 3 ? w[..^1] : w)
        .ToList();

    /// <summary>Each word and each run of up to three neighbouring words joined, e.g. "orderitem".</summary>
    static HashSet<string> Phrases(List<string> words) =>
        [.. Enumerable.Range(0, words.Count).SelectMany(i => Enumerable.Range(1, Math.Min(3, words.Count - i)).Select(n => string.Concat(words.Skip(i).Take(n))))];

    [GeneratedRegex(@"(?ms)^Schema:[ \t]*\r?\n(?<schema>.*?)^Source query:[ \t]*\r?\n(?<query>.*?)(?=^Target-database rules:|\z)")]
    private static partial Regex SectionsRegex();

    [GeneratedRegex(@"(?m)^Target database:[ \t]*\r?\n[ \t]*(\S.*)$")]
    private static partial Regex TargetRegex();

    [GeneratedRegex(@"^\s*(select|with)\b", RegexOptions.IgnoreCase)]
    private static partial Regex SqlStartRegex();

    [GeneratedRegex(@"\b(?:top|first|last|latest)\s+(?<n1>\d+)\b|\b(?<n2>\d+)\s+(?:largest|biggest|highest|most|smallest|lowest|least|cheapest|newest|oldest)\b")]
    private static partial Regex TopRegex();

    [GeneratedRegex(@"\b(?:per|by|for each|each)\s+([a-z_][\w ]{0,30}?)(?=$|[^\w ]|\s+(?:and|with|where|in|for|of|from|order|sorted)\b)")]
    private static partial Regex GroupRegex();
}
