/*
 * Writes four records, one of them null, through CsvExportService and reads the file back to check
 * the byte-order mark, quoting, formula guarding and the translation columns.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using JALNENIA.Prohibited.Check.Models;
using JALNENIA.Prohibited.Check.Services;
using Xunit;

namespace JALNENIA.Prohibited.Check.Tests
{
    public class ExportTests
    {
        [Fact]
        public void ExportQuotesEveryCellGuardsFormulasAndTranslatesKnownHits()
        {
            var path = Path.Combine(TestFiles.NewDirectory(), "out.csv");
            var count = CsvExportService.Export(path, new[]
            {
                new ProductRecord { ShopName = "店", Name = "  =HYPERLINK(\"x\")", OfferId = "A,1", CheckStatus = ProductCheckStatus.Blocked, RiskType = "ProhibitedKeyword", MatchedValue = "Литиевая  Батарея" },
                new ProductRecord { Name = "Семена", CheckStatus = ProductCheckStatus.Blocked, RiskType = "ProhibitedCategory", MatchedValue = "777" },
                new ProductRecord { Name = "-5 шт", RiskType = "ProhibitedKeyword", MatchedValue = "неизвестно" },
                null
            });

            // The null record is skipped, so the count and the data rows are three; with the
            // header that makes four lines.
            Assert.Equal(3, count);
            var bytes = File.ReadAllBytes(path);
            // EF BB BF is the UTF-8 byte-order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            Assert.Equal(4, lines.Length);
            Assert.StartsWith("\"店铺名称\",\"商品名称\"", lines[0]);
            // Leading spaces do not hide the '=': the cell gets an apostrophe prefix, and its
            // inner quotes are doubled as CSV requires.
            Assert.StartsWith("\"店\",\"'  =HYPERLINK(\"\"x\"\")\",\"0\",\"A,1\",\"\",\"命中风险\"", lines[1]);
            Assert.Contains("\"Литиевая  Батарея\",\"锂电池\",\"离线词库译文\"", lines[1]);
            // A category hit keeps the raw id in both value columns.
            Assert.Contains("\"777\",\"777\",\"不适用（类目ID）\"", lines[2]);
            // A leading '-' is guarded the same way as '='.
            Assert.Contains("\"'-5 шт\"", lines[3]);
            // A word missing from the offline dictionary is copied as its own translation and
            // marked 待翻译.
            Assert.Contains("\"неизвестно\",\"неизвестно\",\"待翻译\"", lines[3]);
        }
    }
}
