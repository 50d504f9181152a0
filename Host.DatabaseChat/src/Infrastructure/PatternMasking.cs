/*
 * Turns a chat mode name into its display label, ignoring case and spaces.
 */
using System;

namespace Host.DatabaseChat.Infrastructure
{
    public class PatternMasking
    {
        public static string ModePattern(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            // For example " Natural Language " becomes "naturallanguage" and maps to "Ask about
            // your data"; unknown input returns only trimmed, keeping its case.
            return input.Trim().ToLower().Replace(" ", "") switch
            {
                "naturallanguage" => "Ask about your data",
                "auto" => "Explore Ideas",
                "sql" => "Ask SQL",
                _ => input.Trim()
            };
        }
    }
}
