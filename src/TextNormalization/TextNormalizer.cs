using System;
using System.Collections.Generic;
using System.Linq;

namespace TextNormalization
{
    internal class TextNormalizer
    {
        /// <summary>
        /// True for null, empty or whitespace-only text.
        /// </summary>
        public static bool IsBlank(string text)
        {
            if (text != null && text != string.Empty)
            {
                return text.Trim() == string.Empty;
            }

            return true;
        }

        /// <summary>
        /// Returns null for blank input. Otherwise the text is trimmed and optionally lowercased
        /// with the current culture.
        /// </summary>
        public static string NormalizeText(string text, bool toLower)
        {
            if (IsBlank(text))
            {
                return null;
            }

            if (!toLower)
            {
                return text.Trim();
            }

            return text.Trim().ToLower();
        }

        public static string TrimText(string text)
        {
            return NormalizeText(text, toLower: false);
        }

        /// <summary>
        /// Swaps parts of a path that equal an environment variable's value for %name%. The output
        /// is lowercased and the variable name lowercased with it.
        /// </summary>
        public static string ReplaceWithEnvironmentVariables(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            string value = path.ToLower();

            string fileName = path.ToLower();

            List<string> segments = value.Split(new char[] { '\\', '/', ':', '.', '-', '=', '[', ']' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            List<string> pathParts = value.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            Dictionary<string, string> variables = new Dictionary<string, string>();

            List<string> variableNames = new List<string>();

            try
            {
                foreach (string key in Environment.GetEnvironmentVariables().Keys)
                {
                    if (key != null)
                    {
                        object variableValue = Environment.GetEnvironmentVariables()[key];

                        // PATH is skipped, compared case-insensitively. Blank values and values of
                        // three characters or fewer are never substituted.
                        if (variableValue != null && variableValue.ToString().Trim() != string.Empty && key.ToString().ToLower() != "path" && variableValue.ToString().Length > 3)
                        {
                            variables.Add(key, variableValue as string);

                            variableNames.Add(key.ToString().ToLower());
                        }
                    }
                }

                // Longer values are tried first. With A = "c:\data" and B = "c:\data\app",
                // "c:\data\app\x" becomes "%b%\x" rather than "%a%\app\x".
                foreach (KeyValuePair<string, string> item in from xv in variables
                                                              orderby xv.Value.Length descending
                                                              select xv)
                {
                    if (fileName.ToLower().Contains(item.Value.ToLower()))
                    {
                        // First rule: the value equals a whole segment or a whole
                        // backslash-separated part.
                        if (segments.FirstOrDefault(x => x == item.Value.ToLower()) != null || pathParts.FirstOrDefault(x => x == item.Value.ToLower()) != null)
                        {
                            // Replace changes every occurrence, not only the one that matched.
                            // Lowercasing again keeps later comparisons against lowercased values
                            // valid.
                            fileName = fileName.Replace(item.Value.ToLower(), "%" + item.Key + "%");

                            fileName = fileName.ToLower();
                        }
                        else if (fileName.ToLower().TrimStart('\\', '/', ':', '.', '-', '=', '[', ']').IndexOf(item.Value.ToLower()) == 0)
                        {
                            fileName = fileName.Replace(item.Value.ToLower(), "%" + item.Key + "%");

                            fileName = fileName.ToLower();
                        }
                        else
                        {
                            int index = fileName.ToLower().IndexOf(item.Value.ToLower());

                            char before = '\0';

                            char after = '\0';

                            bool hasBefore = false;

                            bool hasAfter = false;

                            if (index != -1)
                            {
                                string text = null;

                                try
                                {
                                    text = fileName.ToLower().Substring(index + item.Value.ToLower().Length);
                                }
                                catch
                                {
                                }

                                // Third rule: the first occurrence ends the path.
                                if (text != null && text == string.Empty)
                                {
                                    fileName = fileName.Replace(item.Value.ToLower(), "%" + item.Key + "%");

                                    fileName = fileName.ToLower();
                                }
                                else
                                {
                                    try
                                    {
                                        // At index 0 this read throws, so hasBefore stays false.
                                        before = fileName.ToLower()[index - 1];

                                        hasBefore = true;
                                    }
                                    catch
                                    {
                                    }

                                    try
                                    {
                                        after = fileName.ToLower()[index + item.Value.ToLower().Length];

                                        hasAfter = true;
                                    }
                                    catch
                                    {
                                    }

                                    // Last rule: the first occurrence must have a non-alphanumeric
                                    // character on both sides.
                                    if (hasBefore && !char.IsLetterOrDigit(before))
                                    {
                                        if (hasAfter && !char.IsLetterOrDigit(after))
                                        {
                                            fileName = fileName.Replace(item.Value.ToLower(), "%" + item.Key + "%");

                                            fileName = fileName.ToLower();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // On any exception the whole lowercased input is returned with no substitutions.
                fileName = value;
            }

            return fileName;
        }
    }
}
