using System;
using System.Linq;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Google.Protobuf;
using Xunit;
using ZenreTec.Plugin.Services;

namespace ZenreTec.Plugin.Tests
{
    public class MenuUploadRulesTests
    {
        private static IikoMenuPartInDtoV1 Menu(int products)
        {
            var menu = new IikoMenuPartInDtoV1 { PriceCategoryId = "pc", HostTerminalsGroupId = "tg", Checksum = "sum" };
            menu.PriceCategories.Add(new IikoPriceCategoryInDtoV1 { Id = "c1", Name = "Основная" });
            menu.Sections.Add(new IikoMenuSectionInDtoV1 { Id = "s1" });
            menu.Groups.Add(new IikoProductGroupInDtoV1 { Id = "g1", Name = "Горячее" });
            menu.QuickMenus.Add(new IikoQuickMenuInDtoV1 { SectionId = "s1", DayOfWeek = 1 });
            for (var i = 0; i < products; i++)
                menu.Products.Add(new IikoProductInDtoV1 { Id = "p" + i, Name = new string('x', 200) });
            return menu;
        }

        [Fact]
        public void Split_keeps_parts_within_budget_in_field_order_without_empty_parts()
        {
            var menu = Menu(50);
            var parts = MenuUploadService.Parts.Split(menu, 1000);

            Assert.True(parts.Count > 1);
            Assert.All(parts, p => Assert.True(p.CalculateSize() <= 1000));
            Assert.All(parts, p => Assert.True(p.Groups.Count + p.Products.Count + p.PriceCategories.Count + p.Sections.Count + p.QuickMenus.Count > 0));
            Assert.Equal("sum", parts[0].Checksum);
            Assert.Equal("pc", parts[0].PriceCategoryId);
            Assert.All(parts.Skip(1), p => Assert.Equal("", p.Checksum));

            // Joined back in order, the parts give the menu: header fields first, products last.
            var joined = new IikoMenuPartInDtoV1();
            foreach (var part in parts) joined.MergeFrom(part);
            Assert.Equal(menu, joined);
        }

        [Fact]
        public void Split_puts_an_element_larger_than_the_budget_alone_and_refuses_a_non_positive_budget()
        {
            var menu = Menu(2);
            var parts = MenuUploadService.Parts.Split(menu, 100);

            Assert.Contains(parts, p => p.Products.Count == 1 && p.CalculateSize() > 100);
            Assert.All(parts.Where(p => p.Products.Count > 0), p => Assert.Single(p.Products));
            Assert.Throws<ArgumentOutOfRangeException>(() => MenuUploadService.Parts.Split(menu, 0));
        }

        [Fact]
        public void Checksum_ignores_order_and_the_checksum_field_but_not_content()
        {
            var menu = Menu(3);
            menu.Products[0].Prices.Add(new IikoProductPriceInDtoV1 { PriceCategoryId = "a", Price = 1 });
            menu.Products[0].Prices.Add(new IikoProductPriceInDtoV1 { PriceCategoryId = "b", Price = 2 });
            var reordered = menu.Clone();
            reordered.Checksum = "other";
            var first = reordered.Products[0];
            reordered.Products.RemoveAt(0);
            reordered.Products.Add(first);
            var price = first.Prices[0];
            first.Prices.RemoveAt(0);
            first.Prices.Add(price);
            var changed = menu.Clone();
            changed.Products[1].Name = "y";

            var checksum = MenuUploadService.Checksum.Of(menu);
            Assert.Equal(64, checksum.Length);
            Assert.Equal(checksum, MenuUploadService.Checksum.Of(reordered));
            Assert.NotEqual(checksum, MenuUploadService.Checksum.Of(changed));
            Assert.Equal("sum", menu.Checksum);
        }
    }
}
