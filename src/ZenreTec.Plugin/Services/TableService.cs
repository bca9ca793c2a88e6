/*
 * Converts between front-API tables and the gRPC and window table DTOs. Lookups resolve ids
 * through PluginContext.Operations, and the Get* helpers drop ids that match no table. The
 * outgoing DTOs use the name of the section that holds the table as the hall, or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using Com.Zenretec.Platform.Protobuf.Dto.Output;
using ZenreTec.Plugin.Api.Window;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization.Sections;

namespace ZenreTec.Plugin.Services
{
    public static class TableService
    {
        //========================================================================= global dto

        private static ITable GetTable(TableOutDtoV1 table)
        {
            return PluginContext.Operations.TryGetTableById(Guid.Parse(table.Id));
        }

        private static ITable GetTable(WindowTableDto windowTable)
        {
            return PluginContext.Operations.TryGetTableById(windowTable.Id);
        }

        public static List<ITable> GetTables(IEnumerable<TableOutDtoV1> tables)
        {
            // Tables whose id resolves to null are removed, so the result can be shorter than the
            // input. A malformed id string makes Guid.Parse throw.
            return tables.Select(GetTable).Where(x => null != x).ToList();
        }

        public static List<ITable> GetTables(IEnumerable<WindowTableDto> tables)
        {
            return tables.Select(GetTable).Where(x => null != x).ToList();
        }

        public static ITable GetOutTable(TableOutDtoV1 table)
        {
            // A null DTO or an empty id gives null; any other id goes through GetTableById.
            return string.IsNullOrEmpty(table?.Id) ? null : PluginContext.Operations.GetTableById(Guid.Parse(table.Id));
        }

        public static TableInDtoV1 ToGrpcDto(ITable table)
        {
            // Finds the hall by scanning every section, so converting many tables this way repeats
            // that search for each table.
            return ToGrpcDto(table, GetHall(table.Id), table.SeatingCapacity);
        }

        public static TableInDtoV1 ToGrpcDto(ITable table, string hall, int capacity)
        {
            return new TableInDtoV1
            {
                Hall = hall ?? "",
                Capacity = capacity,
                Number = table.Number,
                Id = table.Id.ToString()
            };
        }

        public static IEnumerable<TableInDtoV1> ToDto(IEnumerable<ITable> tables)
        {
            return tables.Select(ToGrpcDto).ToList();
        }

        //======================================================================== window dto

        public static List<WindowTableDto> ToWindowDto(IEnumerable<TableOutDtoV1> tables)
        {
            return tables.Select(ToWindowDto).ToList();
        }

        public static WindowTableDto ToWindowDto(TableOutDtoV1 table)
        {
            // new Guid throws when the DTO id is not a valid GUID string.
            return new WindowTableDto {Id = new Guid(table.Id), Hall = table.Hall, Number = table.Number};
        }

        //=============================================================================== private

        private static string GetHall(Guid tableId)
        {
            // Returns the name of the first section that lists the table, or null when no section
            // does.
            return PluginContext.Operations.GetRestaurantSections()
                .FirstOrDefault(x => x.Tables.Any(t => t.Id == tableId))?.Name;
        }
    }
}
