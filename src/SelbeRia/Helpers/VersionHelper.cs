/*
 * Compares dotted numeric version strings segment by segment and checks whether one version meets
 * a required minimum.
 */
using System;
using System.Linq;

namespace SelbeRia.Helpers
{
    public static class VersionHelper
    {
        /// <summary>
        /// True when vOriginal is equal to or newer than vExpected.
        /// </summary>
        public static bool IsOK(string vOriginal, string vExpected)
        {
            return CompareVersions(vOriginal, vExpected) >= 0;
        }
                
        /// <summary>
        /// Returns 1 if va is newer, -1 if older, and 0 if equal or not comparable. Any exception,
        /// such as a null argument, is swallowed and gives 0.
        /// </summary>
        public static int CompareVersions(string va, string vb)
        {                        
            int result = 0;
            try
            {
                var vaSplit = va.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
                var vbSplit = vb.Split(".".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();

                // The shorter version is padded with zero segments, so "1.2" vs "1.2.0" compares
                // equal.
                while (vbSplit.Count < vaSplit.Count)
                {
                    vbSplit.Add("0");
                }

                while (vaSplit.Count < vbSplit.Count)
                {
                    vaSplit.Add("0");
                }

                for (int i = 0; i < vaSplit.Count; i++)
                {
                    // A non-numeric segment stops the comparison with the result so far, which is
                    // still 0. For example, "1.a" vs "1.b" gives 0.
                    if (!int.TryParse(vaSplit[i], out int atual) || !int.TryParse(vbSplit[i], out int min))
                    {
                        break;
                    }

                    // Segments compare as integers, not text. For example, "1.10" vs "1.9" gives 1
                    // because 10 > 9.
                    if (atual > min)
                    {
                        result = 1;
                        break;
                    }

                    if (atual < min)
                    {
                        result = -1;
                        break;
                    }
                }                
            }
            catch { }

            return result;
        }
    }
}
