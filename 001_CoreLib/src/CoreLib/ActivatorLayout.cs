/*
 * Scores how alike two strings are: every match of a looked-up regular expression is stripped from
 * both and they are lowercased, then their Levenshtein edit distance becomes a ratio from 0 to 1,
 * where 1 means identical.
 */
using System;
using System.Text.RegularExpressions;

namespace CoreLib
{
    public static class ActivatorLayout
    {
        static string Normalize(string text)
            => Regex.Replace(text, MenuItemInfo.JoinDisk(37810), "");

        /// <summary>
        /// Similarity is (longest length − distance) / longest length; for example "kitten" and
        /// "sitting" have distance 3 and longest length 7, giving 4/7 ≈ 0.571. Two strings that are
        /// empty after normalizing score 1, and the zero check keeps that case from dividing by
        /// zero.
        /// </summary>
        public static float RemoveAspect(string first, string second)
        {
            string left = Normalize(first).ToLowerInvariant(),
                right = Normalize(second).ToLowerInvariant();
            int distance = Distance(left, right);
            int maxLength = Math.Max(left.Length, right.Length);
            if (maxLength == 0)
                return 1f;
            return (float)(maxLength - distance) / maxLength;
        }


        /// <summary>
        /// Dynamic-programming edit distance: matrix[i, j] holds the fewest insertions, deletions
        /// or substitutions that turn the first i characters of source into the first j of target.
        /// </summary>
        static int Distance(string source, string target)
        {
            if (string.IsNullOrEmpty(source))
                return string.IsNullOrEmpty(target) ? 0 : target.Length;
            else if (string.IsNullOrEmpty(target))
                return source.Length;


            int sourceLength = source.Length,
                targetLength = target.Length;
            int[,] matrix = new int[sourceLength + 1, targetLength + 1];

            // Row and column zero are the cost of building a prefix from an empty string, which
            // equals the index.
            for (int i = 0; i <= sourceLength; matrix[i, 0] = i++)
            { }

            for (int j = 1; j <= targetLength; matrix[0, j] = j++)
            { }

            for (int i = 1; i <= sourceLength; i++)
                for (int j = 1; j <= targetLength; j++)
                {
                    int cost = (target[j - 1] == source[i - 1]) ? 0 : 1;
                    int v1 = matrix[i - 1, j] + 1;
                    int v2 = matrix[i, j - 1] + 1;
                    int v3 = matrix[i - 1, j - 1] + cost;
                    matrix[i, j] = Math.Min(Math.Min(v1, v2), v3);
                }


            return matrix[sourceLength, targetLength];
        }
    }
}
