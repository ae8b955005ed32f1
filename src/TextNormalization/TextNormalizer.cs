using System;
using System.Collections.Generic;
using System.Linq;

namespace TextNormalization
{
    internal class TextNormalizer
    {
        public static bool IsBlank(string text)
        {
            if (!(text == null) && !(text == string.Empty))
            {
                return text.Trim() == string.Empty;
            }

            return true;
        }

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

        public static string ReplaceWithEnvironmentVariables(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            string value = path.ToLower();

            string fileName = path.ToLower();

            List<string> list = value.Split(new char[8] { '\\', '/', ':', '.', '-', '=', '[', ']' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            List<string> list2 = value.Split(new char[1] { '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            List<string> list3 = new List<string>();

            try
            {
                foreach (string key in Environment.GetEnvironmentVariables().Keys)
                {
                    if (key != null)
                    {
                        object obj = Environment.GetEnvironmentVariables()[key];

                        if (obj != null && !(obj.ToString().Trim() == string.Empty) && !(key.ToString().ToLower() == "path") && obj.ToString().Length > 3)
                        {
                            dictionary.Add(key, obj as string);

                            list3.Add(key.ToString().ToLower());
                        }
                    }
                }

                foreach (KeyValuePair<string, string> item in from xv in dictionary
                                                              orderby xv.Value.Length descending
                                                              select xv)
                {
                    if (fileName.ToLower().Contains(item.Value.ToLower()))
                    {
                        if (list.FirstOrDefault((string x) => x == item.Value.ToLower()) != null || list2.FirstOrDefault((string x) => x == item.Value.ToLower()) != null)
                        {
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
                            int num = fileName.ToLower().IndexOf(item.Value.ToLower());

                            char c = '\0';

                            char c2 = '\0';

                            bool flag = false;

                            bool flag2 = false;

                            if (num != -1)
                            {
                                string text = null;

                                try
                                {
                                    text = fileName.ToLower().Substring(num + item.Value.ToLower().Length);
                                }
                                catch
                                {
                                }

                                if (text != null && text == string.Empty)
                                {
                                    fileName = fileName.Replace(item.Value.ToLower(), "%" + item.Key + "%");

                                    fileName = fileName.ToLower();
                                }
                                else
                                {
                                    try
                                    {
                                        c = fileName.ToLower()[num - 1];

                                        flag = true;
                                    }
                                    catch
                                    {
                                    }

                                    try
                                    {
                                        c2 = fileName.ToLower()[num + item.Value.ToLower().Length];

                                        flag2 = true;
                                    }
                                    catch
                                    {
                                    }

                                    if (flag && !char.IsLetterOrDigit(c))
                                    {
                                        if (flag2 && !char.IsLetterOrDigit(c2))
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
                fileName = value;
            }

            return fileName;
        }
    }
}
