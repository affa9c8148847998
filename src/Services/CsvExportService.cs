/*
 * Writes product check records to a CSV file that starts with a UTF-8 byte order mark. The file
 * has one header row and then one row per non-null product. Each row adds a translation of the
 * matched text from KeywordChineseTranslator. Every cell passes through EscapeCell, which
 * neutralizes spreadsheet formulas and doubles quotes.
 */
using JALNENIA.Prohibited.Check.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace JALNENIA.Prohibited.Check.Services
{
    public static class CsvExportService
    {
        /// <summary>
        /// The 14 headers must stay in the same order as the 14 cells built in Export.
        /// </summary>
        private static readonly string[] Headers =
        {
            "店铺名称", "商品名称", "ProductId", "OfferId", "SKU",
            "检测状态", "风险类型", "命中位置", "命中内容（原文）",
            "命中内容（中文）", "翻译状态", "检测原因", "Ozon状态", "检测时间"
        };

        public static int Export(string filePath, IEnumerable<ProductRecord> products)
        {
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("导出文件路径不能为空。", nameof(filePath));
            // A null sequence exports only the header row. The list is materialized, so the
            // returned count equals the number of data rows written.
            var rows = (products ?? Enumerable.Empty<ProductRecord>()).Where(t => t != null).ToList();
            // Passing false overwrites any existing file instead of appending to it.
            using (var writer = new StreamWriter(filePath, false, new UTF8Encoding(true)))
            {
                writer.WriteLine(ToCsvLine(Headers));
                foreach (var product in rows)
                {
                    var translation = KeywordChineseTranslator.Translate(product);
                    // A SKU of zero or less and a missing check time are written as empty cells.
                    writer.WriteLine(ToCsvLine(new[]
                    {
                        product.ShopName,
                        product.Name,
                        product.ProductId.ToString(),
                        product.OfferId,
                        product.Sku > 0 ? product.Sku.ToString() : string.Empty,
                        product.DisplayCheckStatus,
                        product.RiskType,
                        product.MatchedSource,
                        product.MatchedValue,
                        translation.Text,
                        translation.Status,
                        product.CheckReason,
                        product.OzonStatus,
                        product.LastCheckedAt.HasValue ? product.LastCheckedAt.Value.ToString("yyyy-MM-dd HH:mm:ss") : string.Empty
                    }));
                }
            }
            return rows.Count;
        }

        private static string ToCsvLine(IEnumerable<string> values) => string.Join(",", values.Select(EscapeCell));
        private static string EscapeCell(string value)
        {
            var text = value ?? string.Empty;
            // Spreadsheet applications treat a leading =, +, -, or @ after leading whitespace as a formula.
            // Prefix only values that become formulas, while leaving normal product names unchanged.
            string formulaCandidate = text.TrimStart();
            // For example, "  =SUM(A1)" trims to a leading '=', so it is written with an
            // apostrophe in front. "a-b" is unchanged, because only the first non-blank character
            // is tested.
            if (formulaCandidate.Length > 0 && IsFormulaPrefix(formulaCandidate[0]))
                text = "'" + text;
            // Every cell is quoted and inner quotes are doubled, so commas and line breaks inside
            // a value stay within one cell.
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
        private static bool IsFormulaPrefix(char value) => value == '=' || value == '+' || value == '-' || value == '@';
    }
}
