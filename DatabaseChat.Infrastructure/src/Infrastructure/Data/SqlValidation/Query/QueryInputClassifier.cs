/*
 * Decides whether user input is SQL or natural language with text heuristics. A leading SELECT or
 * WITH settles it; otherwise keyword and punctuation hits are scored, and two or more means SQL.
 * Null, empty or blank input counts as natural language.
 */
namespace DatabaseChat.Infrastructure.Data.SqlValidation.Query
{
    public static class QueryInputClassifier
    {
        public static QueryInputMode Classify(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return QueryInputMode.NaturalLanguage;

            var text = input.Trim();

            if (LooksLikeSql(text))
                return QueryInputMode.Sql;

            return QueryInputMode.NaturalLanguage;
        }

        private static bool LooksLikeSql(string text)
        {
            var lowered = text.Trim().ToLowerInvariant();

            // The prefix tests need the trailing space, so "selection of items" stays natural
            // language.
            if (lowered.StartsWith("select "))
                return true;

            if (lowered.StartsWith("with "))
                return true;

            // Each keyword carries a leading space, so a word at the very start of the text
            // doesn't count. Overlapping entries both score: "a left join b" hits " join " and "
            // left join " for a score of 2.
            string[] keywords =
            {
                " from ",
                " where ",
                " group by ",
                " order by ",
                " having ",
                " top ",
                " sum(",
                " count(",
                " avg(",
                " min(",
                " max(",
                " join ",
                " left join ",
                " right join ",
                " inner join "
            };

            var score = 0;

            foreach (var key in keywords)
            {
                if (lowered.Contains(key))
                    score++;
            }

            // bracketed identifiers like [Name]
            if (text.Contains("[") && text.Contains("]"))
                score++;

            // assignment / comparison
            if (text.Contains("="))
                score++;

            // comma-separated column lists
            if (text.Contains(","))
                score++;

            // Example: "sales from last month, by region" scores 1 for " from " and 1 for the
            // comma, totalling 2, so it is classed as SQL; "top products" scores 0.
            return score >= 2;
        }
    }
}
