/*
 * Holds what a reserve confirmation window works with: the reserve details, the platform action
 * that requested it, and the lists of tables. The table entries serialize with lower-case JSON
 * names through Newtonsoft.
 */
using System;
using System.Collections.Generic;
using Com.Zenretec.Platform.Protobuf.Dto.Output;
using Newtonsoft.Json;

namespace ZenreTec.Plugin.Api.Window
{
    public class WindowData
    {
        public WindowReserveInfoDto ReserveInfoDto { get; set; }
        public PlatformActionOutDtoV1 RequestDto { get; set; }
        /// <summary>
        /// All three lists start empty, so readers can enumerate them without a null check unless a
        /// caller assigns null.
        /// </summary>
        public List<WindowTableDto> SelectedTables { get; set; } = new List<WindowTableDto>();
        public List<WindowTableDto> Tables { get; set; } = new List<WindowTableDto>();
        public List<WindowTableDto> TablesMany { get; set; } = new List<WindowTableDto>();
    }

    public class WindowReserveInfoDto
    {
        public long Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public int Persons { get; set; }
        public DateTime Date { get; set; }
        public int Duration { get; set; }
        public string Comment { get; set; }
    }

    public class WindowTableDto
    {
        /// <summary>
        /// The lower-case names "hall", "number" and "id" are the JSON keys used when a
        /// WindowTableDto is serialized or read back.
        /// </summary>
        [JsonProperty(PropertyName = "hall")]
        public string Hall { get; set; }
        
        [JsonProperty(PropertyName = "number")]
        public int Number { get; set; }
        
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }
    }
}
