/*
 * Keeps a shared, lock-guarded list of capture rules and applies it to each address and payload.
 * Register adds a rule unless an equal one is listed, and ClearRules empties the list. ShouldBlock
 * asks whether any Block-mode rule matches an address, while Capture adds the payload as a row to
 * the table of a matching non-Block rule.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using litcore.activity;
using System.Data;
using System.IO;

namespace CaptureData
{
    class CaptureRule
    {
        public string Filter = "";  //过滤内容
        public bool UseRegex = false; //是否正则表达式
        public bool SaveRawBytes = false; //是否把原始数据保存到文件
        public string Tag = "";
        public int Limit = 200;
        public string EncodingName = "";
        public calriren.SnifferType Mode;
        public DataTable Table;
        /// <summary>
        /// Regex mode treats Filter as a pattern and ignores case; otherwise Filter must appear as
        /// an exact, case-sensitive substring.
        /// </summary>
        public bool IsMatch(string a)
        {
            if (UseRegex)
            {
                return Regex.IsMatch(a, Filter, RegexOptions.IgnoreCase);
            }
            else
            {
                return a.Contains(this.Filter);
            }
        }
        /// <summary>
        /// Guards rules in every static method below; Capture takes TableActivity.LockTable inside
        /// this lock, so that lock is always taken second.
        /// </summary>
        static object lockObject = new object();
        static List<CaptureRule> rules = new List<CaptureRule>();
        /// <summary>
        /// Only Block-mode rules are tested, and the first match returns true.
        /// </summary>
        public static bool ShouldBlock(string a)
        {
            lock (lockObject)
            {
                foreach (CaptureRule rule in rules)
                {
                    if (rule.Mode != calriren.SnifferType.Block)
                    {
                        continue;
                    }
                    if (rule.IsMatch(a))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Skips Block-mode rules and stops after the first other rule that matches, so a payload
        /// lands in at most one table.
        /// </summary>
        public static void Capture(string a, byte[] b)
        {
            lock (lockObject)
            {
                foreach (CaptureRule rule in rules)
                {
                    if (rule.Mode == calriren.SnifferType.Block)
                    {
                        continue;
                    }
                    if (rule.IsMatch(a))
                    {
                        lock (TableActivity.LockTable)
                        {
                            // Missing columns are added on first use, so a rule's table may start
                            // with none.
                            string[] columns = new string[] { "网址", "数据", "大小" };
                            for (int i = 0; i < columns.Length; i++)
                            {
                                string column = columns[i];
                                if (!rule.Table.Columns.Contains(column))
                                {
                                    rule.Table.Columns.Add(column);
                                }
                            }

                            DataRow row = rule.Table.NewRow();
                            row["网址"] = a;

                            // Writes the bytes to a randomly named file in the current directory
                            // and stores that name, with the byte count as size.
                            if (rule.SaveRawBytes)
                            {
                                string fileName = Path.GetRandomFileName();
                                File.WriteAllBytes(fileName, b);
                                row["数据"] = fileName;
                                row["大小"] = b.Length;
                            }
                            else
                            {
                                // Size is the decoded character count, not the byte count: the
                                // UTF-8 bytes C3 A9 61 decode to "éa", giving 2, not 3.
                                string text = Encoding.GetEncoding(rule.EncodingName).GetString(b);
                                row["数据"] = text;
                                row["大小"] = text.Length;
                            }
                            rule.Table.Rows.Add(row);
                        }
                        break;
                    }
                }
            }
        }


        #region CreateTable
        /// <summary>
        /// Contains uses Equals, so a rule with the same settings as a listed one is ignored even
        /// if its Table differs.
        /// </summary>
        public static void Register(CaptureRule rule)
        {
            lock (lockObject)
            {
                if (rules.Contains(rule))
                {
                    return;
                }
                rules.Add(rule);
            }
        }

        public static void ClearRules()
        {
            lock (lockObject)
            {
                rules.Clear();
            }
        }
        #endregion


        #region Equals
        /// <summary>
        /// Compares every settings field except Table; null or a non-CaptureRule gives false.
        /// </summary>
        public override bool Equals(object a)
        {
            CaptureRule other = a as CaptureRule;
            if (other == null)
            {
                return false;
            }
            if (other.Filter == Filter
                 && other.EncodingName == EncodingName
                 && other.Limit == Limit
                && other.Mode == Mode
                && other.UseRegex == UseRegex
                && other.SaveRawBytes == SaveRawBytes
                && other.Tag == Tag
                )
            {
                return true;
            }
            return false;
        }
        #endregion
    }
}
