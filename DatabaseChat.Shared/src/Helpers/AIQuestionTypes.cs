/*
 * Static helpers that build natural-language instruction prompts for SQL generation and checking,
 * plus a few string utilities that clean or read SQL text. The prompts are built from a user
 * question, a target database type and an optional database package name. Each prompt asks for one
 * output shape: JSON for name detection, query review and friendly table names, a single keyword
 * for the operation, or plain SQL for filters, full queries and dialect validation. No state is
 * shared, so the methods can be called in any order. Several methods return a sentinel instead of
 * a prompt (an empty string, "*", "invalid" or a serialized empty DTO), so callers must check the
 * result before sending it on.
 */
using DatabaseChat.DataContracts.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DatabaseChat.Shared.Helpers
{
    public static class AIQuestionTypes
    {
        /// <summary>
        /// Wraps the statement in single quotes inside a prompt that asks whether it names a
        /// database, table or column. The prompt asks for the candidate words, their normalized
        /// forms and a plural flag as JSON. The statement is inserted as given, so quotes inside it
        /// are not escaped.
        /// </summary>
        public static string PotentialDatabaseNames(string questionType)
        {
            // The doubled braces in the interpolated string produce literal braces, so the JSON
            // template reaches the reply text intact. The template uses single quotes, so the
            // reply may need lenient parsing.
            var prompt = $"is there a potential database, table or column name in this statement: '{questionType}' and if so what are that word(s), Indicate whether each word is plural (ends with 's'), and only provide me with that data in formatted json in the following format: {{'contains_database_object': true or false, 'words': ['original_word': '', 'normalized_word': '', 'is_plural': true] }}";
            return prompt;

        }
        /// <summary>
        /// Builds a prompt asking for a read-only check of a SQL query, with the verdict returned
        /// as JSON carrying safe, reason and violations fields.
        /// </summary>
        public static string ReviewQuery(string questionType)
        {
            // The two interpolated parts are joined with +, and the second begins with a space so
            // the sentences do not run together; the doubled braces again emit a literal JSON
            // template.
            var prompt = $"Review the SQL query '{questionType}' and determine that is it only reads data and contains no DDL or DML statements and references only known tables and cannot modify data." +
                $" and only provide me with that data in formatted json in the following format: {{'safe': true|false, 'reason': '' , 'violations': [] }}";
            return prompt;

        }
        /// <summary>
        /// This overload takes an operation and a table list as well as the question, and returns
        /// the question text as it was passed in.
        /// </summary>
        public static string TranslateTheOperation(string operation, string questionType, List<string> tableNames)
        {
            return questionType;
        }

        /// <summary>
        /// Joins table names into a chain of cross joins, putting each join on a new line. For
        /// ["Orders","Customers"] the result is "Orders", then Environment.NewLine, then "CROSS
        /// JOIN Customers".
        /// </summary>
        private static string BuildFromClause(IReadOnlyList<string> tableNames)
        {
            // A null or empty list yields an empty string rather than throwing, so a caller can
            // append the result without checking.
            if (tableNames == null || tableNames.Count == 0)
            {
                return string.Empty;
            }

            // Environment.NewLine depends on the platform (\r\n on Windows, \n elsewhere), so the
            // exact text differs between hosts.
            return string.Join(Environment.NewLine + "CROSS JOIN ", tableNames);
        }

        /// <summary>
        /// Guard that throws InvalidOperationException with the given message when the value is
        /// null, empty or only whitespace; any other value passes and nothing is returned.
        /// </summary>
        private static void RequireValue(string? value, string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(errorMessage);
            }
        }

        /// <summary>
        /// Cleans a SQL reply so it can be run as one line: markdown code fences are removed and
        /// line breaks become spaces.
        /// </summary>
        public static string StripUnnecessaryWords(string questionType)
        {
            // "```sql" must be removed before "```", or the word "sql" would be left at the front.
            // Example: "```sql\nSELECT 1\n```" becomes " SELECT 1 " and then "SELECT 1" after
            // Trim. A "\r\n" pair turns into two spaces, because each character is replaced
            // separately.
            return questionType.Replace("```sql", String.Empty)
                               .Replace("```", String.Empty)
                               .Replace("\r", " ")
                               .Replace("\n", " ")
                               .Trim();
        }
    
        /// <summary>
        /// Builds a prompt asking for exactly one operation keyword (COUNT, SUM, SELECT and so on)
        /// for the question, using phrase-to-keyword rules. The question, database type and package
        /// are all lowercased before they are inserted.
        /// </summary>
        public static string TranslateTheOperation(string questionType, string databaseType = "sqlserver", string? databasePackage = "")
        {
            var prompt = string.Empty;
            // The package sentence is added only when a package name is supplied; otherwise the
            // prompt starts with the operation instruction.
            if (!string.IsNullOrEmpty(databasePackage))
            {
                prompt = $" Determine the correct SQL table and column names used in database packages like: '{databasePackage.ToLower()}'.";
            }
            // Verbatim interpolated text keeps its line breaks and the leading spaces of each
            // line. The question is lowercased, so the model sees "how many orders" even if the
            // user typed "How Many Orders".
            prompt += $@" Determine the primary SQL operation requested for the question '{questionType.ToLower()}'.
                Determine the correct SQL syntax for '{databaseType.ToLower()}' databases.

                Return only ONE of the following values:

                COUNT
                SUM
                AVG
                MIN
                MAX
                SELECT
                DISTINCT
                TOP
                GROUPBY
                EXISTS
                LIMIT
                LIMITED TO
                Rules:

                - 'count', 'how many', 'number of', 'total number of' => COUNT
                - 'sum', 'total', 'add up' => SUM
                - 'average', 'avg', 'mean' => AVG
                - 'minimum', 'lowest', 'smallest' => MIN
                - 'maximum', 'highest', 'largest' => MAX
                - 'distinct', 'unique' => DISTINCT
                - 'limited to', 'limit', 'top', 'first', 'highest', 'largest', 'best' => TOP
                - 'group by', 'per', 'by each', 'for each' => GROUPBY
                - 'exists', 'does any', 'is there' => EXISTS
                - Otherwise => SELECT

                - replace line feeds and carriage returns with appropriate SQL syntax like spaces;

                Return only the operation.";
            return prompt;
        }

        /// <summary>
        /// Builds a prompt asking for a SQL filter expression for the request, listing the
        /// comparison words to recognize and the rules on case and trimming, dates and
        /// placeholders. Returns an empty string when the question is null or empty.
        /// </summary>
        public static string TranslateFilter(
            string? questionType,
            string databaseType = "sqlserver",
            string? databasePackage = "")
        {
            // Parts are added in a fixed order: package hint, dialect, line-break rule, then the
            // long instruction block that holds the REPLACE_ME token.
            var prompt = string.Empty;

            if (!string.IsNullOrEmpty(databasePackage))
            {
                prompt =
                    $"Determine the correct SQL table and column names used in database packages like: '{databasePackage.ToLower()}'.";
            }

            // The database type is lowercased, so "SqlServer" and "sqlserver" produce the same
            // prompt text.
            prompt += $" Determine the correct SQL syntax for '{databaseType.ToLower()}' databases.";
            // This sentence has no trailing punctuation and the next part starts with a space, so
            // the two read as one sentence in the prompt.
            prompt += $" Replace line feeds and carriage returns with appropriate SQL syntax like spaces";
            // The literal token REPLACE_ME marks where the question goes; it is filled in at the
            // end, after the whole prompt is built. Each line ends with an explicit \r\n, so this
            // block keeps Windows line endings on every platform.
            prompt +=
                $" using the request 'REPLACE_ME' and the database schema, identify all filtering conditions expressed in the request.\r\n" +
                $"\r\n" +
                $"                Recognize and convert all comparison operators, including:\r\n" +
                $"\r\n" +
                $"                * =, ==, equals, equal to, is\r\n" +
                $"                * !=, <>, not equal to, does not equal\r\n" +
                $"                * > , greater than, more than, above, make over, over\r\n" +
                $"                * > =, greater than or equal to, at least, no less than\r\n" +
                $"                * <, less than, below, under\r\n" +
                $"                * <=, less than or equal to, at most, no more than, make less than\r\n" +
                $"                * BETWEEN\r\n" +
                $"                * IN\r\n" +
                $"                * LIKE\r\n" +
                $"                * STARTS WITH\r\n" +
                $"                * ENDS WITH\r\n" +
                $"                * CONTAINS\r\n" +
                $"                * IS NULL\r\n" +
                $"                * IS NOT NULL\r\n" +
                $"                * BEFORE\r\n" +
                $"                * AFTER\r\n" +
                $"                * ON OR BEFORE\r\n" +
                $"                * ON OR AFTER\r\n" +
                $"\r\n" +
                $"                Extract ALL filtering conditions from the request, including symbolic operators, verbal comparisons, range expressions, text matching expressions, date comparisons, null checks, and list membership conditions.\r\n" +
                $"\r\n" +
                $"                If multiple filters are present, combine them using AND unless the request explicitly specifies OR.\r\n" +
                $"\r\n" +
                $"                no aliases unless required - fixed column order - no variation, no alternatives, no explanation, no generic schema assumptions - do not invent columns\r\n" +
                $"\r\n" +
                $"                Only generate filters for values that correspond to columns in the selected table.\r\n" +
                $"\r\n" +
                $"                Do not generate filters for database names, schema names, table names, or table categories.\r\n" +
                $"\r\n" +
                $"                Do not generate date or time functions.\r\n" +
                $"\r\n" +
                $"                Text normalization functions are allowed only when required by the\r\n" +
                $"                specified comparison options:\r\n" +
                $"\r\n" +
                $"                - When 'ignore upper and lower case when comparing text' is specified,\r\n" +
                $"                  normalize both the column expression and the comparison value using\r\n" +
                $"                  UPPER.\r\n" +
                $"\r\n" +
                $"                - When 'trim leading and trailing spaces before comparing text' is\r\n" +
                $"                  specified, apply TRIM to the column expression.\r\n" +
                $"\r\n" +
                $"                - When both options are specified, use UPPER(TRIM(column)) and normalize\r\n" +
                $"                  the comparison value to uppercase.\r\n" +
                $"\r\n" +
                $"                Apply these comparison options consistently to WHERE, JOIN, GROUP BY,\r\n" +
                $"                HAVING, DISTINCT, and selected grouping expressions.\r\n" +
                $"\r\n" +
                $"                Never generate placeholder variables.\r\n" +
                $"\r\n" +
                $"                Never generate symbolic values such as:\r\n" +
                $"                    TODAY\r\n" +
                $"                    YESTERDAY\r\n" +
                $"                    THIS_MONTH\r\n" +
                $"                    LAST_MONTH\r\n" +
                $"                    THIS_YEAR\r\n" +
                $"                    LAST_YEAR\r\n" +
                $"                    CURRENT_DATE\r\n" +
                $"                    CURRENT_MONTH\r\n" +
                $"\r\n" +
                $"                Use the Current Date above when calculating relative date ranges.\r\n" +
                $"\r\n" +
                $"                Calculate the literal dates yourself.\r\n" +
                $"\r\n" +
                $"                Calculate relative dates before generating SQL and output literal ISO-8601 dates.\r\n" +
                $"\r\n" +
                $"                If a term is used to identify the database, schema, or table being queried, do not include it in the WHERE clause.\r\n" +
                $"\r\n" +
                $"                Return only valid SQL.";

            // The question is checked only after the prompt is built, so a null or empty question
            // still returns an empty string and the built text is discarded.
            if (string.IsNullOrEmpty(questionType))
                return string.Empty;

            // Replace substitutes every REPLACE_ME in the prompt with the question exactly as
            // given; the question is not lowercased here, unlike in the operation prompt.
            return prompt.Replace("REPLACE_ME", questionType);
        }
    
        /// <summary>
        /// Builds a filter prompt like TranslateFilter, but the request is appended at the end
        /// under a "Request:" heading instead of being substituted into the middle of the text.
        /// </summary>
        public static string TranslateFilterNew(
            string? question,
            string databaseType = "sqlserver",
            string? databasePackage = "")
        {
            // Whitespace-only questions are rejected here as well as null and empty, and the check
            // runs before any text is built.
            if (string.IsNullOrWhiteSpace(question))
            {
                return string.Empty;
            }

            // StringBuilder.AppendLine ends each part with Environment.NewLine, so the line
            // endings follow the host platform.
            var prompt = new System.Text.StringBuilder();

            // The package text is inserted as given, with no lowercasing or trimming, unlike the
            // other prompt builders.
            if (!string.IsNullOrWhiteSpace(databasePackage))
            {
                prompt.AppendLine(
                    $"Use only valid table and column names from this database schema/package information: {databasePackage}.");
            }

            // The database type is inserted with its original casing, for example "PostgreSQL".
            prompt.AppendLine(
                $"Generate filtering conditions using valid {databaseType} SQL syntax.");

            // In the verbatim string, each line keeps its four-space indent and its line break as
            // written in the source.
            prompt.AppendLine(@"    Analyze the request and identify every filtering condition.

    Recognize symbolic and natural-language comparisons, including:

    - =, ==, equals, equal to, is
    - !=, <>, not equal to, does not equal
    - >, greater than, more than, above, over
    - >=, greater than or equal to, at least, no less than
    - <, less than, below, under
    - <=, less than or equal to, at most, no more than
    - BETWEEN
    - IN
    - LIKE
    - STARTS WITH
    - ENDS WITH
    - CONTAINS
    - DOES NOT CONTAIN
    - IS NULL
    - IS NOT NULL
    - BEFORE
    - AFTER
    - ON OR BEFORE
    - ON OR AFTER

    Extract all applicable filtering conditions.

    Combine multiple conditions with AND unless the request explicitly specifies OR.

    Use only columns that exist in the selected database schema.

    Do not invent columns, tables, schemas, values, aliases, or parameters.

    Do not treat database names, schema names, table names, business subjects,
    or table categories as filtering values.

    Preserve the target database's native comparison behavior unless the
    request explicitly supplies comparison options.

    When the request explicitly asks to ignore upper and lower case, use an
    appropriate case-insensitive comparison supported by the target database.

    When the request explicitly asks to trim leading and trailing spaces,
    use an appropriate trimming expression supported by the target database.

    Do not generate SQL functions unless required to honor an explicitly
    requested comparison option.

    Never generate placeholder variables.

    Do not generate symbolic date values such as:
    TODAY, YESTERDAY, THIS_MONTH, LAST_MONTH, THIS_YEAR, LAST_YEAR,
    CURRENT_DATE, or CURRENT_MONTH.

    Calculate relative dates using the supplied current date and output
    literal ISO-8601 date values.

    Return only the valid SQL filtering expression.");

            // The blank line and the "Request:" heading separate the fixed instructions from the
            // user's text, so the question is the last thing in the prompt.
            prompt.AppendLine();
            prompt.AppendLine("Request:");
            prompt.AppendLine(question);

            return prompt.ToString();
        }
    
        /// <summary>
        /// Builds the main prompt for generating a full SQL query. It combines the dialect, an
        /// optional join hint from the list, an optional package hint and a fixed set of style
        /// rules tied to withClause. A join instruction for the selected connection alias is added
        /// when one is given.
        /// </summary>
        public static string BuildQuestion(List<string> list, string withClause, ConnectionLabel selectedAlias, string databaseType = "sqlserver", string? databasePackage = "")
        {
            var prompt = string.Empty;
            
            // The prompt begins with a space because it is later quoted inside itself.
            prompt = prompt +
                    $" Determine the correct SQL syntax for '{databaseType.ToLower()}' databases.";

            // A null or empty list adds nothing. For ["Orders","Customers"] this appends " -
            // Orders JOIN Customers".
            if (list != null && list.Count > 0)
            {
                prompt = prompt +
                         $" - {string.Join(" JOIN ", list)}";
            }

            // This sentence has no leading space, so it runs straight on from the dialect or join
            // text before it.
            if (!string.IsNullOrEmpty(databasePackage))
            {
                prompt = prompt +
                    $"Determine the correct SQL table and column names used in database packages like: '{databasePackage.ToLower()}'.";
            }

            // '{prompt}' inserts all the text gathered so far (dialect, joins, package) into the
            // sentence, so that content appears twice: once at the start and once inside the
            // quotes. withClause appears several times and sets the pattern the model is told to
            // follow.
            prompt +=
                $" Return ONLY a deterministic '{withClause}' database SQL query type for: '{prompt}' using actual and only '{withClause}' master tables and column names. Follow EXACTLY this style: ";
            // The style rules are added as " - " items on one long line; the order is fixed so the
            // model always sees the same instructions.
            prompt += $" - use SELECT * if columns are not supplied";
            prompt += $" - do not return built in functions";
            prompt += $" - replaced illegal t-sql words like LIMIT with the correct syntax like TOP";
            prompt += $" - if the syntax uses TOP or BOTTOM be sure to position correctly after the SELECT keyword";
            prompt += $" - replace line feeds and carriage returns with appropriate SQL syntax like spaces";
            prompt +=
                $" - uppercase SQL aliasKeywords - use only '{withClause}' patterns for date filters - no aliases unless required - fixed column order - no variation, no alternatives, no explanation";
            prompt += $" - no generic schema assumptions - do not invent columns";
            prompt += $" - Approved table map - Approved joins";
            prompt +=
                $" - if question is ambiguous, return the most likely interpretation based on '{withClause}' usage patterns, and do not return multiple options";

            // The join instruction is added only when an alias is supplied; it names
            // selectedAlias.Alias together with withClause.
            if (selectedAlias is not null)
            {
                prompt +=
                    $" - when client data is required, join client data to {selectedAlias.Alias} '{withClause}' using only approved joins.";
            }

            return prompt;
        }

        /// <summary>
        /// Reads the column names from the SELECT list of a SQL string. Only alias-qualified names
        /// such as o.Id are picked up, and the alias prefix is dropped; "*" is returned whenever no
        /// such name is found.
        /// </summary>
        public static string FindBestColumnNames(string question)
        {
            // Null, empty or whitespace-only input gives "*", so callers always get a usable
            // column list.
            if (string.IsNullOrWhiteSpace(question))
                return "*";

            // Get text before FROM
            string select = question.ToLower();
            // The match is on the lowercased copy but the index is applied to the original text.
            // Only the whole word "from" counts, so a column such as o.DateFrom does not end the
            // list.
            var fromMatch = Regex.Match(select, @"\bfrom\b");
            // Match.Index is the position of the first whole-word "from"; -1 marks no match.
            int fromIndex = fromMatch.Success ? fromMatch.Index : -1;

            // Without a FROM there is no SELECT list to cut out, so every column is assumed.
            if (fromIndex == -1)
                return "*";


            // Regex for aliased columns
            var columns = Regex.Matches(
                    question.Substring(0, fromIndex),
                    @"\b\w+\.(\w+)\b",
                    RegexOptions.IgnoreCase
                )
                .Select(m => m.Groups[1].Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The regex keeps only the part after the dot in word.word forms, and Distinct drops
            // repeats regardless of case, keeping the first spelling. Example: "SELECT o.Id,
            // c.Name, c.name FROM Orders o" gives "Id, Name". Plain names such as "SELECT Id FROM
            // T" match nothing and fall through to "*".
            if (columns.Count == 0)
                return "*";

            return string.Join(", ", columns) ?? "*";
        }

        /// <summary>
        /// Builds a prompt asking for friendly business names, descriptions, synonyms and
        /// categories for physical tables, returned as a JSON array. When no package is given the
        /// result is JSON, not a prompt.
        /// </summary>
        public static string TranslateFriendlyPackageTableNames(string tableMetadata,
            string databaseType = "sqlserver",
            string? databasePackage = "")
        {
            // A null, empty or whitespace-only package becomes an empty string; any other package
            // is trimmed.
            var prompt = string.IsNullOrWhiteSpace(databasePackage)
                ? string.Empty
                : databasePackage.Trim();

            // With no package, or with a package equal to "sqlserver" in any case, the method
            // returns a serialized default BusinessSubjectDto instead of prompt text. Callers
            // therefore receive JSON and must not send it on as a prompt.
            if (string.IsNullOrWhiteSpace(prompt) || prompt.ToLower() == "sqlserver")
            {
                var result = new BusinessSubjectDto();

                return JsonSerializer.Serialize(result);
            }

            // Only the database type and the trimmed package are inserted into this text. The JSON
            // template at the end is joined from separate pieces, so its braces are plain literal
            // characters.
            return $@"You are an expert in database design and ERP systems.

Database type: {databaseType}
Database package: {prompt}

Your task is to generate friendly business names for the supplied physical
database tables so non-technical users can understand and select them in
an AI Builder interface.

Use the database package as context, but base every result primarily on
the supplied table names, column names, schemas, and descriptions.

Do not invent tables.
Do not omit supplied tables.
Return exactly one result for each supplied table.

Return only valid JSONd in the following format:

[" + "{" + "'SchemaName': '','TableName': '','BusinessSubject': '','Description': '','Synonyms': [],'Category': '','Confidence': ''" + "}"  + "]";

        }

        /// <summary>
        /// Builds a prompt asking for the SQL-like query to be converted into one read-only mongosh
        /// statement for the named database. Returns the literal "invalid" when any required input
        /// is missing.
        /// </summary>
        public static string BuildMongoDbValidationPrompt(string query, string databaseName, string tableName, string databaseType = "mongodb")
        {
            // query, databaseName and tableName are each checked separately; a null or empty value
            // in any of them returns "invalid" instead of a prompt, so callers must test for that
            // string.
            if (string.IsNullOrEmpty(query))
            {
                return "invalid";
            }

            if (string.IsNullOrEmpty(databaseName))
            {
                return "invalid";
            }

            if (string.IsNullOrEmpty(tableName))
            {
                return "invalid";
            }

            // The database name and query are inserted as given; databaseType fills the
            // "executable ... code" lines and defaults to "mongodb". The text lists $out, $merge,
            // $function, $accumulator and $where as operators the model must not use.
            return $@"You are an expert MongoDB query validator.

Task:
Convert the source SQL-like query into a valid MongoDB mongosh query.

Database:
{databaseName}

Query:
{query}


- Return only executable {databaseType} code.
- Do not include explanations or Markdown.
- Return exactly one executable {databaseType} statement.
- Convert SQL LIKE patterns and natural-language contains expressions into MongoDB regular expressions.
- Apply leading and trailing whitespace handling only when the query explicitly requests trimming spaces.
- Apply case-insensitive matching only when the query explicitly requests ignoring upper and lower case.

- Project the grouping fields using their original field names.
- When a request groups by one or more fields without requesting aggregates, return one result document for each unique group.
- Preserve all MongoDB dollar-sign operators and field references exactly. Do not replace or escape the $ character.

- Use a $project stage only when it is needed to return field names that match the user's requested output or to reshape the final result.
- Do not add an unnecessary $project stage.
- Only generate read-only queries. Never use $out, $merge, $function, $accumulator, or $where.";
        }

        /// <summary>
        /// Builds a prompt asking for a SQL query to be checked and minimally corrected for the
        /// target dialect, using the schema, dialect rules from GetDialectInstructions and detailed
        /// rules on numbers, period comparisons and metrics. Returns "invalid" when the query is
        /// null or empty.
        /// </summary>
        public static string BuildQueryValidationPrompt(string query, string schema, string databaseType = "sqlserver")
        {
            if (string.IsNullOrEmpty(query))
            {
                return "invalid";
            }

            // A null schema becomes empty so the Schema section prints blank instead of failing;
            // only the query is required.
            schema ??= string.Empty;

            // The dialect text is chosen by the normalized database type, while the prompt itself
            // prints databaseType exactly as passed in.
            var dialectInstructions = GetDialectInstructions(databaseType);

            // Inside this verbatim string, each doubled quote ("") becomes one literal double
            // quote in the prompt, for example around "[percentage]" and the metric labels. The
            // numeric rules tell the model to work out a percentage column's scale from its
            // largest value and to cross join that scale rather than nest it in an aggregate. The
            // period rules tell it to guard against a zero base value.
            return $@"You are an expert SQL dialect validator.

Task:
Validate the SQL for the target database.

Target database:
{databaseType}

Schema:
{schema}

Source query:
{query}

Target-database rules:
{dialectInstructions}

Numeric semantics rules:
- Judge for yourself whether a numeric column could possibly hold a percentage,
  discount, tax rate, commission rate, markup, margin, or similar proportional
  adjustment - from its name, from an inline ""[percentage]""/""[ratio]""/""[rate]"" tag in
  the schema above if one is present, and from how the question and your formula use
  it (for example anything multiplied against ""1 -"" or described as a ""%""/""rate""/
  ""discount""/""off"" in the question). A tag is a hint, not a requirement - schemas the
  tagger hasn't seen this exact wording for still need the same judgment call, and this
  is never limited to one specific example column name.
- Such a column may be stored either as a whole number (3 meaning 3%) or as a decimal
  fraction (0.03 meaning 3%). Never assume which one - naming or a tag alone does not
  tell you.
- When such a column must be used as a fraction in a calculation (for example:
  revenue = quantity * unit price * (1 - discount)), determine its scale defensively
  instead of guessing, and decide it once for the whole column, not per row: a single
  row's value can be genuinely ambiguous (a value of exactly 1 could mean ""1%"" on a
  whole-number scale or ""100%"" on a fractional scale), but a fractional percentage can
  never legitimately exceed 1.0, so the column's largest observed value resolves it - if
  it exceeds 1 anywhere, every value in that column is on the whole-number scale.
  Compute that scale once as a joined value, not as a subquery nested inside an
  aggregate argument - most SQL dialects (including T-SQL) reject a subquery inside an
  aggregate function's argument (for example SUM(x * (1 - (SELECT MAX(...))))  fails).
  Instead CROSS JOIN a small derived table that produces the scale factor as its own
  column, for example:
  ... CROSS JOIN (SELECT CASE WHEN MAX(<column>) > 1 THEN 100.0 ELSE 1.0 END AS Scale
  FROM <same table or a filtered version of it>) AS ScaleFactor ...
  and divide every row's value by that joined ScaleFactor.Scale column, rather than
  testing ""> 1"" independently on each row and rather than nesting the MAX(...) subquery
  directly inside SUM(...)/another aggregate.
- Apply the same defensive, whole-column normalization to any other numeric column whose
  whole-number-vs-fraction scale is ambiguous from its name or the schema alone.
- A defensively normalized percentage/ratio/rate must never be allowed to make a
  calculation that is expected to be non-negative (such as revenue) go negative - if your
  formula could do that, the normalization is missing or wrong; fix it before returning SQL.

Period-comparison rules:
- When computing a percentage change/decline/growth between two periods (this-period vs
  base-period), never divide by the base-period value without guarding against it being
  zero or missing - a raw ""(base - current) * 100.0 / base"" crashes the whole query with a
  divide-by-zero error the instant one row's base value is 0, which wastes an entire retry
  cycle. Prefer a structure where each period's total is computed separately (for example
  one aggregated row per key per period) and then joined together by key and period, so a
  key with no rows in the base period simply produces no joined row instead of a division
  crash - do not fall back to a zero-if-missing CASE/SUM pivot across periods, which is
  exactly the pattern that lets a zero base value reach the division.
- Pick the date column that matches the real-world event the question actually describes,
  not just any nearby date column on a related table. For example ""bought""/""purchased""/
  ""ordered"" points at when the transaction was placed, not when it was later invoiced,
  shipped, or paid - those are separate downstream events that can lag by days or weeks
  and may not exist yet for the most recent rows. If the schema offers more than one
  plausible date column across joined tables, choose the one whose column/table name most
  directly names the event the question describes.
- When the source query asks for more than one related value together - both periods'
  totals plus a dollar and/or percentage change, several groups/categories compared side
  by side, a ""before vs after"" pair, etc. - the result set must return a column for every
  one of those values, not just the first one. Do not treat producing a single valid
  aggregate as satisfying a request that named several.

Authoritative business metric definitions:
- A business term the question uses (for example ""revenue"", ""gross profit"", ""average
  order value"") can have more than one technically valid calculation - which table, which
  filters, which date basis. If the schema above contains a block literally labeled
  ""AUTHORITATIVE METRIC DEFINITION - <name>"" for a metric the question is asking about,
  its calculation concept, required relationships, filters, and date basis are the
  correct, business-approved definition - implement it exactly as stated, even if the raw
  schema would otherwise suggest a different plausible interpretation.
- If the question uses a business-metric term with no such labeled block present (or one
  labeled ""SUGGESTED (NOT AUTHORITATIVE)""), you may derive a reasonable calculation
  yourself from the schema - this is expected and allowed - but the SQL alone cannot
  convey that distinction, so whatever process consumes this result must be able to tell
  an authoritative calculation from an inferred one; do not silently treat your own
  inferred interpretation as equivalent to an authoritative definition.

Rules:

- If the SQL is already valid for the target database, return it unchanged except for adding the schema when required.
- If the SQL is invalid, correct only the syntax required for the target database.
- Preserve the query's intent exactly.
- Do not rename tables or columns.
- Do not add or remove joins, filters, ordering, grouping, or aggregation.
- Preserve the exact case of identifiers.
- Qualify unqualified table names with the supplied schema.
- Do not qualify tables that are already schema-qualified.
- Return exactly one executable SQL statement.
- Apply leading and trailing whitespace handling only when the query explicitly requests trimming spaces.
- Apply case-insensitive matching only when the query explicitly requests ignoring upper and lower case.
- Use native SQL syntax supported by the target database.
- Return SQL only.";

        }

        /// <summary>
        /// Maps a database type to a block of dialect rules for the validation prompt. Recognized
        /// names get a fixed rule list, and any other name gets a generic two-line instruction that
        /// repeats that name.
        /// </summary>
        private static string GetDialectInstructions(string databaseType)
        {
            // The type is trimmed and lowercased with the invariant culture before matching, so "
            // SQL Server " hits the T-SQL branch and "Postgres" hits the PostgreSQL branch. An
            // unknown value such as "teradata" falls to the default arm, which uses the original,
            // unnormalized string.
            return databaseType.Trim().ToLowerInvariant() switch
            {
                "sqlserver" or "sql server" => @"- Use Microsoft SQL Server (T-SQL) syntax.
- Use TOP immediately after SELECT or SELECT DISTINCT for row limiting.
- Use OFFSET/FETCH for pagination when appropriate.
- Use GETDATE() for the current date and time.
- Use square brackets only when identifiers require quoting.
- Preserve the exact case of table and column names.
- Qualify every unqualified table with the supplied schema.",

                ("postgresql" or "postgres") => @"- Use PostgreSQL SQL syntax.
- Use LIMIT for row limiting.
- Use double quotes for identifiers.
- Use CURRENT_DATE and CURRENT_TIMESTAMP.
- Preserve the exact case of table and column names.",

                "mariadb" => @"- Use MariaDB SQL syntax.
- Use LIMIT and OFFSET for row limiting and pagination.
- Use NOW() for the current date and time.
- Use IFNULL() or COALESCE() for null handling.
- Use CONCAT() for string concatenation.
- Use backticks only when identifiers require quoting.
- Preserve the exact case of table and column names.
- Qualify every unqualified table with the supplied schema when applicable.",

                "mysql" => @"- Use MySQL-compatible SQL syntax.
- Use LIMIT and OFFSET for row limiting and pagination.
- Use backticks for identifiers only when quoting is required.
- Use NOW(), CURDATE(), DATE_ADD(), and DATE_SUB() where appropriate.
- Use IFNULL() or COALESCE() according to the query requirements.",

                "oracle" => @"- Use Oracle SQL syntax.
- Use FETCH FIRST n ROWS ONLY for row limiting.
- Use OFFSET ... FETCH for pagination.
- Use SYSDATE or SYSTIMESTAMP for current date and time.
- Use NVL() or COALESCE() for null handling.
- Use || for string concatenation.
- Use double quotes only when identifiers require quoting.
- Preserve the exact case of table and column names.
- Qualify every unqualified table with the supplied schema.",

                "db2" => @"- Use IBM Db2 SQL syntax.
- Use FETCH FIRST n ROWS ONLY for row limiting.
- Use OFFSET ... FETCH for pagination when appropriate.
- Use CURRENT DATE and CURRENT TIMESTAMP.
- Use COALESCE() or VALUE() for null handling.
- Use || for string concatenation.
- Use double quotes only when identifiers require quoting.
- Preserve the exact case of table and column names.
- Qualify every unqualified table with the supplied schema.",

                "snowflake" => @"- Use Snowflake SQL syntax.
- Use unquoted identifiers only - do not wrap table or column names in
  double quotes. Snowflake resolves unquoted identifiers case-insensitively,
  so this is safe and required for the SQL to pass validation.
- Use ORDER BY ... OFFSET 0 ROWS FETCH NEXT n ROWS ONLY for row limiting,
  not LIMIT.
- Use Snowflake date and timestamp functions (CURRENT_DATE,
  CURRENT_TIMESTAMP, DATEADD, DATEDIFF, etc.).
- Qualify every unqualified table with the supplied schema.",

                "sqlite" => @"- Use SQLite SQL syntax.
- Use LIMIT and OFFSET for row limiting and pagination.
- Use SQLite date and string functions.",

                "duckdb" => @"- Use DuckDB SQL syntax.
- Use LIMIT and OFFSET for row limiting and pagination.
- Use DuckDB-supported date, string, and conversion functions.",

                "firebird" => @"- Use Firebird SQL syntax.
- Use FIRST and SKIP for row limiting and pagination.
- Use CURRENT_DATE and CURRENT_TIMESTAMP.
- Use COALESCE() for null handling.
- Use || for string concatenation.
- Preserve the exact case of table and column names.
- Qualify every unqualified table with the supplied schema when appropriate.",

                _ => $@"- Use valid SQL syntax for the '{databaseType}' database provider.
- Do not use syntax from another database dialect."
            };
        }
    }
}
