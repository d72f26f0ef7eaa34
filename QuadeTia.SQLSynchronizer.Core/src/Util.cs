/*
 * Offers helpers that compare two column-schema tables by column name and look up a name in a
 * list, both ignoring case.
 */
using System.Collections.Generic;
using System.Data;

namespace QuadeTia.SQLSynchronizer.Core {
    public static class Util {
        /// <summary>
        /// Two schema tables match when they have the same row count and, after both are sorted by
        /// BaseColumnName, the names agree pair by pair ignoring case; types are not compared. For
        /// example, (Id, Name) and (name, ID) match.
        /// </summary>
        public static bool CompareSchemaTable(DataTable dt1, DataTable dt2) {
            if (dt1.Rows.Count != dt2.Rows.Count) {
                return false;
            }

            using (var dvLeft = new DataView(dt1)) {
                using (var dvRight = new DataView(dt2)) {
                    dvLeft.Sort = dvRight.Sort = "BaseColumnName";
                    for (int i = 0; i < dvLeft.Count; i++) {
                        // 首先比较列名
                        int rc = string.Compare((string)dvLeft[i]["BaseColumnName"], (string)dvRight[i]["BaseColumnName"], System.StringComparison.OrdinalIgnoreCase);
                        if (rc != 0) {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Uses an ordinal comparison that ignores case, returns true at the first match and
        /// returns false for an empty sequence.
        /// </summary>
        public static bool Exists(IEnumerable<string> array, string str) {
            // ReSharper disable once LoopCanBeConvertedToQuery
            foreach (var a in array) {
                if (string.Compare(a, str, System.StringComparison.OrdinalIgnoreCase) == 0) {
                    return true;
                }
            }
            return false;
        }
    }
}
