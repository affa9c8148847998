/*
 * Drives DetectionResultForm over 60 generated products to check filtering, paging, SKU copying
 * and selecting a whole page. The form gets its rows from the loader delegate and its
 * confirmations from a delegate that always answers OK. Combo boxes and labels are found by the
 * items or text they show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using JALNENIA.Prohibited.Check.Data;
using JALNENIA.Prohibited.Check.Forms;
using JALNENIA.Prohibited.Check.Models;
using JALNENIA.Prohibited.Check.Services;
using Xunit;

namespace JALNENIA.Prohibited.Check.Tests
{
    public class ResultWindowTests
    {
        /// <summary>
        /// Ids 1–40 belong to shop 1 and ids 41–60 to shop 2. Ids 1–30 are Blocked, 31–40
        /// NeedsConfirmation and 41–60 Unknown. Only product 7 has a SKU (123456) and a distinct
        /// name.
        /// </summary>
        private static List<ProductRecord> Products()
        {
            var products = new List<ProductRecord>();
            for (int i = 1; i <= 60; i++)
            {
                products.Add(new ProductRecord
                {
                    Id = i, ShopId = i <= 40 ? 1 : 2, ShopName = i <= 40 ? "甲店" : "乙店", ProductId = 1000 + i, OfferId = "OF-" + i,
                    Sku = i == 7 ? 123456 : 0, Name = i == 7 ? "Особый чайник" : "Товар " + i, LastCheckedAt = DateTime.Now,
                    CheckStatus = i <= 30 ? ProductCheckStatus.Blocked : i <= 40 ? ProductCheckStatus.NeedsConfirmation : ProductCheckStatus.Unknown
                });
            }
            return products;
        }

        [Fact]
        public void ResultsFilterByStatusShopAndKeywordPageAndSelectAWholePage()
        {
            Ui.Run(() =>
            {
                var actions = new ProductActionService(new ProductRepository(TestFiles.NewDatabase()));
                // The loader ignores its token and builds a fresh list on every call.
                using (var form = new DetectionResultForm(null, actions, null, token => Products(), (a, b, c, d) => DialogResult.OK))
                {
                    form.Show();
                    form.Reload();
                    var grid = Ui.Find<DataGridView>(form).Single();
                    var combos = Ui.Find<ComboBox>(form);
                    var status = combos.Single(t => t.Items.Cast<object>().Any(i => i.ToString() == "待确认"));
                    var shop = combos.Single(t => t.Items.Cast<object>().Any(i => i.ToString() == "全部店铺"));
                    var pageSize = combos.Single(t => t.Items.Contains(20));
                    Func<string> pageInfo = () => Ui.Find<Label>(form).Single(t => t.Text.StartsWith("第 ")).Text;
                    // The default page holds 50 of the 60 rows, so there are two pages.
                    Ui.WaitUntil(() => grid.Rows.Count == 50);
                    Assert.Equal("第 1 / 2 页，共 60 条", pageInfo());

                    status.SelectedIndex = status.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "待确认");
                    // Only ids 31–40 need confirmation, giving 10 rows; the filter applies on
                    // selection, without a click on 查询.
                    Assert.Equal(10, grid.Rows.Count);
                    Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal("待确认", r.Cells["CheckStatus"].Value));

                    Ui.Find<Button>(form, "重置").PerformClick();
                    shop.SelectedItem = shop.Items.Cast<object>().Single(i => i.ToString() == "乙店");
                    // 乙店 holds ids 41–60, which makes 20 rows.
                    Assert.Equal(20, grid.Rows.Count);

                    Ui.Find<Button>(form, "重置").PerformClick();
                    // A NumericUpDown hosts its own inner TextBox, so that one is excluded to find
                    // the keyword box.
                    Ui.Find<TextBox>(form).Single(t => !(t.Parent is UpDownBase)).Text = "123456";
                    Ui.Find<Button>(form, "查询").PerformClick();
                    // The keyword 123456 matches only product 7's SKU.
                    Assert.Equal("OF-7", grid.Rows.Cast<DataGridViewRow>().Single().Cells["OfferId"].Value);

                    // Copying the SKU from the row's button, as a click on that cell does.
                    typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns["CopySku"].Index, 0) });
                    // The copy is confirmed by a status label that shows the SKU.
                    Ui.WaitUntil(() => Ui.Find<Label>(form).Any(t => t.Text == "SKU已复制：123456"));
                    // The product link is built from the SKU.
                    Assert.Equal("https://www.ozon.ru/product/123456/", ((ProductRecord)grid.Rows[0].Tag).ProductUrl);

                    Ui.Find<Button>(form, "重置").PerformClick();
                    pageSize.SelectedItem = 20;
                    Ui.Find<Button>(form, "下一页").PerformClick();
                    // At 20 per page, 60 rows make three pages.
                    Assert.Equal("第 2 / 3 页，共 60 条", pageInfo());
                    Ui.Find<CheckBox>(form, "全选本页").Checked = true;
                    // Selecting all on page 2 counts only that page's 20 rows.
                    Assert.Contains(Ui.Find<Label>(form), t => t.Text == "已选择 20 条");
                }
            });
        }
    }
}
