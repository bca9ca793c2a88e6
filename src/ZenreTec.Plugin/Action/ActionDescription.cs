/*
 * Renders a platform action as a one-line trace string. Of calls Describe and, if reading the DTO
 * throws, returns just the action case name. Describe switches on the oneof case: a created
 * booking lists its ids, UTC date, duration, persons, tables and set flags; a cancel lists its two
 * ids; a patch names only the fields it carries; any other case yields its enum name. Tables is
 * shared with other callers for joining table numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Com.Zenretec.Platform.Protobuf.Dto.Output;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Action
{
    /// <summary>
    /// Human readable rendering of a platform action for traces.
    /// </summary>
    public static class ActionDescription
    {
        /// <summary>
        /// Never throws: a DTO field that trips over falls back to the
        /// action type alone.
        /// </summary>
        public static string Of(PlatformActionOutDtoV1 action)
        {
            try
            {
                return Describe(action);
            }
            catch (Exception)
            {
                // This fallback drops the resend marker and every id, keeping only the enum name.
                return action.ActionCase.ToString();
            }
        }

        private static string Describe(PlatformActionOutDtoV1 action)
        {
            // A missing Params counts as not resending, so the suffix is empty; when set, it
            // follows the booking id in each message.
            string resend = action.Params?.IsResending == true ? " (resend)" : "";

            switch (action.ActionCase)
            {
                case PlatformActionOutDtoV1.ActionOneofCase.CreateBooking:
                    var c = action.CreateBooking;
                    // Flags go in a fixed order and only when set; a prepaid banquet ends with ",
                    // banquet, prepay", and no flags leaves no trailing comma.
                    var flags = new List<string>();
                    if (c.IsBanquet) flags.Add("banquet");
                    if (c.Prepay?.IsRequired == true) flags.Add("prepay");
                    if (c.IsRequiredManualProcessing) flags.Add("manual");
                    if (c.AllowConflicts) flags.Add("allowConflicts");
                    // The date shows day, month and time with no year.
                    return $"CreateBooking booking={c.Id}{resend} ext={c.ExternalId}, " +
                           $"at {DateTimeUtil.GetDateTimeFromTimestampUniversalUtc(c.Date):dd.MM HH:mm} " +
                           $"for {c.Duration} min, persons={c.Persons}, tables=[{Tables(c.Tables)}]" +
                           (flags.Count > 0 ? ", " + string.Join(", ", flags) : "");

                case PlatformActionOutDtoV1.ActionOneofCase.CancelBooking:
                    return $"CancelBooking booking={action.CancelBooking.Id}{resend} " +
                           $"reserve={action.CancelBooking.Guid}";

                case PlatformActionOutDtoV1.ActionOneofCase.PatchBooking:
                    var p = action.PatchBooking;
                    var fields = new List<string>();
                    // Presence only: the values themselves are customer data
                    // and never go into a trace.
                    if (p.Date.HasValue) fields.Add("date");
                    if (p.Persons.HasValue) fields.Add("persons");
                    if (p.Duration.HasValue) fields.Add("duration");
                    // Tables is a repeated field, so an empty list rather than null means absent.
                    if (p.Tables.Count > 0) fields.Add("tables");
                    if (!string.IsNullOrWhiteSpace(p.Comment)) fields.Add("comment");
                    if (!string.IsNullOrWhiteSpace(p.Phone)) fields.Add("phone");
                    // Either name part alone is enough to report a single "name" field.
                    if (!string.IsNullOrWhiteSpace(p.FirstName) || !string.IsNullOrWhiteSpace(p.LastName)) fields.Add("name");
                    if (p.IsBanquet.HasValue) fields.Add("banquet");
                    return $"PatchBooking booking={p.Id}{resend} reserve={p.Guid}, fields=[{string.Join(",", fields)}]";

                default:
                    return action.ActionCase + resend;
            }
        }

        /// <summary>
        /// Numbers are joined with commas and no spaces, so tables 3 and 12 give "3,12"; an empty
        /// list gives an empty string.
        /// </summary>
        public static string Tables(IEnumerable<TableOutDtoV1> tables) =>
            string.Join(",", tables.Select(t => t.Number));
    }
}
