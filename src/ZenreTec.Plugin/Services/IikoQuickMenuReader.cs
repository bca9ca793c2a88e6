using System;
using System.Collections.Generic;
using System.Linq;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization.Sections;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Services
{
    /// <summary>
    /// The quick menus of the sections, one per section and day of week that has pages. A section whose read fails
    /// is left out and counted in <see cref="FailedSections"/>.
    /// </summary>
    public sealed class IikoQuickMenuReader
    {
        private readonly IOperationService _operations;
        private readonly IPluginLogger _logger;

        public IikoQuickMenuReader(IOperationService operations, IPluginLogger logger)
        {
            _operations = operations;
            _logger = logger;
        }

        public int FailedSections { get; private set; }

        public IReadOnlyList<IikoQuickMenuInDtoV1> Read(IEnumerable<IRestaurantSection> sections)
        {
            var result = new List<IikoQuickMenuInDtoV1>();
            foreach (var section in sections)
            {
                try
                {
                    result.AddRange(ReadSection(section));
                }
                catch (Exception ex)
                {
                    FailedSections++;
                    _logger.LogWarn($"Menu: quick menu of section {section.Id} '{section.Name}' skipped: {IikoCalls.Describe(ex)}");
                }
            }

            return result;
        }

        private List<IikoQuickMenuInDtoV1> ReadSection(IRestaurantSection section)
        {
            var menus = new List<IikoQuickMenuInDtoV1>();
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            {
                var pages = _operations.GetQuickMenuPages(section, day);
                if (pages == null || pages.Count == 0) continue;

                var menu = new IikoQuickMenuInDtoV1 { SectionId = section.Id.ToString(), DayOfWeek = (int)day };
                menu.Pages.AddRange(pages.Select(page =>
                {
                    var dto = new IikoQuickMenuPageInDtoV1 { Name = page.Name ?? "" };
                    dto.Cells.AddRange(page.Cells.Select(cell => new IikoQuickMenuCellInDtoV1
                    {
                        Row = cell.Row,
                        Column = cell.Column,
                        ProductId = cell.Product?.Id.ToString() ?? "",
                        ProductGroupId = cell.ProductGroup?.Id.ToString() ?? ""
                    }));
                    return dto;
                }));
                menus.Add(menu);
            }

            return menus;
        }
    }
}
