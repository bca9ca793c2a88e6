/*
 * Builds, once per process, the protobuf file descriptor that describes the iiko menu-part input
 * messages and exposes it through a read-only static property. The static constructor turns an
 * embedded base64 text into the bytes of a serialized descriptor. It hands those bytes to
 * FileDescriptor.FromGeneratedCode together with a table that binds each message to its C# type,
 * parser and property names. Protobuf reflection (descriptor lookup, JSON formatting, field access
 * by descriptor) can then map wire fields onto the C# properties of these thirteen message
 * classes.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Com.Zenretec.Platform.Protobuf.Dto.Input {

  /// <summary>Holder for reflection information generated from plugin/dto/input/IikoMenuPartInDtoV1.proto</summary>
  public static class IikoMenuPartInDtoV1Reflection {

    #region Descriptor
    /// <summary>File descriptor for plugin/dto/input/IikoMenuPartInDtoV1.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the field set by the static constructor. The runtime runs that constructor before
      // this getter's first use, so callers never see the field unassigned. If the constructor
      // threw, every access here raises TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Backing store for Descriptor, assigned exactly once in the static constructor and never
    /// changed afterwards. It is shared by all readers without locking, which works because the
    /// runtime finishes static initialization before any other thread can read it.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Static constructor run by the runtime at most once, before the first access to any static
    /// member, with the runtime's own locking guarding it. The steps must stay in order: the bytes
    /// are decoded first and only then built into a descriptor, because FromGeneratedCode needs the
    /// complete serialized data at once. A failure in either step leaves the class permanently
    /// unusable for the rest of the process.
    /// </summary>
    static IikoMenuPartInDtoV1Reflection() {
      // The pieces are joined in order into one base64 text before decoding, since base64 decodes
      // the complete text, not piece by piece. Malformed text makes FromBase64String throw
      // FormatException, which surfaces as TypeInitializationException. The resulting bytes are
      // the serialized descriptor that FromGeneratedCode parses. Editing any piece by hand changes
      // the message schema and can break the match with the table below.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CipwbHVnaW4vZHRvL2lucHV0L0lpa29NZW51UGFydEluRHRvVjEucHJvdG8S",
            "J2NvbS5ndWVzdG1lLnBsYXRmb3JtLnByb3RvYnVmLmR0by5pbnB1dCKBBAoT",
            "SWlrb01lbnVQYXJ0SW5EdG9WMRJQCgZncm91cHMYASADKAsyQC5jb20uZ3Vl",
            "c3RtZS5wbGF0Zm9ybS5wcm90b2J1Zi5kdG8uaW5wdXQuSWlrb1Byb2R1Y3RH",
            "cm91cEluRHRvVjESTQoIcHJvZHVjdHMYAiADKAsyOy5jb20uZ3Vlc3RtZS5w",
            "bGF0Zm9ybS5wcm90b2J1Zi5kdG8uaW5wdXQuSWlrb1Byb2R1Y3RJbkR0b1Yx",
            "EhcKD3ByaWNlQ2F0ZWdvcnlJZBgDIAEoCRJaCg9wcmljZUNhdGVnb3JpZXMY",
            "BCADKAsyQS5jb20uZ3Vlc3RtZS5wbGF0Zm9ybS5wcm90b2J1Zi5kdG8uaW5w",
            "dXQuSWlrb1ByaWNlQ2F0ZWdvcnlJbkR0b1YxEhwKFGhvc3RUZXJtaW5hbHNH",
            "cm91cElkGAUgASgJElEKCHNlY3Rpb25zGAYgAygLMj8uY29tLmd1ZXN0bWUu",
            "cGxhdGZvcm0ucHJvdG9idWYuZHRvLmlucHV0Lklpa29NZW51U2VjdGlvbklu",
            "RHRvVjESUQoKcXVpY2tNZW51cxgHIAMoCzI9LmNvbS5ndWVzdG1lLnBsYXRm",
            "b3JtLnByb3RvYnVmLmR0by5pbnB1dC5JaWtvUXVpY2tNZW51SW5EdG9WMRIQ",
            "CghjaGVja3N1bRgIIAEoCSKaAQoXSWlrb1Byb2R1Y3RHcm91cEluRHRvVjES",
            "CgoCaWQYASABKAkSEAoIcGFyZW50SWQYAiABKAkSDAoEbmFtZRgDIAEoCRIR",
            "CgltZW51SW5kZXgYBCABKAUSFwoPYmFja2dyb3VuZENvbG9yGAUgASgJEhEK",
            "CWZvbnRDb2xvchgGIAEoCRIUCgxoYXNNZW51SW1hZ2UYByABKAgi3wgKEklp",
            "a29Qcm9kdWN0SW5EdG9WMRIKCgJpZBgBIAEoCRIVCg1wYXJlbnRHcm91cElk",
            "GAIgASgJEg4KBm51bWJlchgDIAEoCRIMCgRuYW1lGAQgASgJEhMKC2Rlc2Ny",
            "aXB0aW9uGAUgASgJElUKBHR5cGUYBiABKA4yRy5jb20uZ3Vlc3RtZS5wbGF0",
            "Zm9ybS5wcm90b2J1Zi5kdG8uaW5wdXQuSWlrb1Byb2R1Y3RJbkR0b1YxLlBy",
            "b2R1Y3RUeXBlEg0KBXByaWNlGAcgASgBEhAKCGlzQWN0aXZlGAggASgIEhEK",
            "CW1lbnVJbmRleBgJIAEoBRIXCg9jYW5TZXRPcGVuUHJpY2UYCiABKAgSGQoR",
            "dXNlQmFsYW5jZUZvclNlbGwYCyABKAgSGQoRbWVhc3VyaW5nVW5pdE5hbWUY",
            "DCABKAkSGwoTZm9vZFZhbHVlQ2Fsb3JpY2l0eRgNIAEoARIYChBmb29kVmFs",
            "dWVQcm90ZWluGA4gASgBEhQKDGZvb2RWYWx1ZUZhdBgPIAEoARIdChVmb29k",
            "VmFsdWVDYXJib2h5ZHJhdGUYECABKAESTgoFc2l6ZXMYESADKAsyPy5jb20u",
            "Z3Vlc3RtZS5wbGF0Zm9ybS5wcm90b2J1Zi5kdG8uaW5wdXQuSWlrb1Byb2R1",
            "Y3RTaXplSW5EdG9WMRJbCg9zaW1wbGVNb2RpZmllcnMYEiADKAsyQi5jb20u",
            "Z3Vlc3RtZS5wbGF0Zm9ybS5wcm90b2J1Zi5kdG8uaW5wdXQuSWlrb1NpbXBs",
            "ZU1vZGlmaWVySW5EdG9WMRJZCg5ncm91cE1vZGlmaWVycxgTIAMoCzJBLmNv",
            "bS5ndWVzdG1lLnBsYXRmb3JtLnByb3RvYnVmLmR0by5pbnB1dC5JaWtvR3Jv",
            "dXBNb2RpZmllckluRHRvVjESEgoKc2VjdGlvbklkcxgUIAMoCRJQCgZwcmlj",
            "ZXMYFSADKAsyQC5jb20uZ3Vlc3RtZS5wbGF0Zm9ybS5wcm90b2J1Zi5kdG8u",
            "aW5wdXQuSWlrb1Byb2R1Y3RQcmljZUluRHRvVjESFQoNZGVmYXVsdENvdXJz",
            "ZRgWIAEoBRIQCghiYXJjb2RlcxgXIAMoCRIXCg9iYWNrZ3JvdW5kQ29sb3IY",
            "GCABKAkSEQoJZm9udENvbG9yGBkgASgJEhEKCWFsbGVyZ2VucxgaIAMoCRIU",
            "CgxoYXNNZW51SW1hZ2UYGyABKAgSEgoKdGVtcGxhdGVJZBgcIAEoCSKsAQoL",
            "UHJvZHVjdFR5cGUSGAoUUFJPRFVDVF9UWVBFX1VOS05PV04QABIJCgVHT09E",
            "UxABEggKBERJU0gQAhIMCghNT0RJRklFUhADEgsKB1NFUlZJQ0UQBBIICgRS",
            "QVRFEAUSCgoGUEVUUk9MEAYSFwoTSEFMRl9GSU5JU0hFRF9HT09EUxAHEhIK",
            "DkVYVEVSTkFMX0dPT0RTEAgSEAoMRk9SX1BVUkNIQVNFEAkiZwoWSWlrb1By",
            "b2R1Y3RTaXplSW5EdG9WMRIKCgJpZBgBIAEoCRIMCgRuYW1lGAIgASgJEhEK",
            "CW1lbnVJbmRleBgDIAEoBRINCgVwcmljZRgEIAEoARIRCglpc0RlZmF1bHQY",
            "BSABKAgiuwEKGUlpa29TaW1wbGVNb2RpZmllckluRHRvVjESEQoJcHJvZHVj",
            "dElkGAEgASgJEhEKCW1pbkFtb3VudBgCIAEoBRIRCgltYXhBbW91bnQYAyAB",
            "KAUSFQoNZGVmYXVsdEFtb3VudBgEIAEoBRISCgpmcmVlQW1vdW50GAUgASgF",
            "EhEKCW1lbnVJbmRleBgGIAEoBRInCh9hbW91bnRJbmRlcGVuZGVudE9mUGFy",
            "ZW50QW1vdW50GAcgASgIIsoBChhJaWtvR3JvdXBNb2RpZmllckluRHRvVjES",
            "DwoHZ3JvdXBJZBgBIAEoCRIRCgltaW5BbW91bnQYAiABKAUSEQoJbWF4QW1v",
            "dW50GAMgASgFEhIKCmZyZWVBbW91bnQYBCABKAUSEQoJbWVudUluZGV4GAUg",
            "ASgFElAKBWl0ZW1zGAYgAygLMkEuY29tLmd1ZXN0bWUucGxhdGZvcm0ucHJv",
            "dG9idWYuZHRvLmlucHV0Lklpa29DaGlsZE1vZGlmaWVySW5EdG9WMSLEAQoY",
            "SWlrb0NoaWxkTW9kaWZpZXJJbkR0b1YxEhEKCXByb2R1Y3RJZBgBIAEoCRIR",
            "CgltaW5BbW91bnQYAiABKAUSEQoJbWF4QW1vdW50GAMgASgFEhUKDWRlZmF1",
            "bHRBbW91bnQYBCABKAUSEgoKZnJlZUFtb3VudBgFIAEoBRInCh9hbW91bnRJ",
            "bmRlcGVuZGVudE9mUGFyZW50QW1vdW50GAYgASgIEhsKE2hpZGVJZkRlZmF1",
            "bHRBbW91bnQYByABKAgiNAoYSWlrb1ByaWNlQ2F0ZWdvcnlJbkR0b1YxEgoK",
            "AmlkGAEgASgJEgwKBG5hbWUYAiABKAkiUQoXSWlrb1Byb2R1Y3RQcmljZUlu",
            "RHRvVjESFwoPcHJpY2VDYXRlZ29yeUlkGAEgASgJEg4KBnNpemVJZBgCIAEo",
            "CRINCgVwcmljZRgDIAEoASJeChZJaWtvTWVudVNlY3Rpb25JbkR0b1YxEgoK",
            "AmlkGAEgASgJEhgKEHRlcm1pbmFsc0dyb3VwSWQYAiABKAkSHgoWZGVmYXVs",
            "dFByaWNlQ2F0ZWdvcnlJZBgDIAEoCSKOAQoUSWlrb1F1aWNrTWVudUluRHRv",
            "VjESEQoJc2VjdGlvbklkGAEgASgJEhEKCWRheU9mV2VlaxgCIAEoBRJQCgVw",
            "YWdlcxgDIAMoCzJBLmNvbS5ndWVzdG1lLnBsYXRmb3JtLnByb3RvYnVmLmR0",
            "by5pbnB1dC5JaWtvUXVpY2tNZW51UGFnZUluRHRvVjEiegoYSWlrb1F1aWNr",
            "TWVudVBhZ2VJbkR0b1YxEgwKBG5hbWUYASABKAkSUAoFY2VsbHMYAiADKAsy",
            "QS5jb20uZ3Vlc3RtZS5wbGF0Zm9ybS5wcm90b2J1Zi5kdG8uaW5wdXQuSWlr",
            "b1F1aWNrTWVudUNlbGxJbkR0b1YxImIKGElpa29RdWlja01lbnVDZWxsSW5E",
            "dG9WMRILCgNyb3cYASABKAUSDgoGY29sdW1uGAIgASgFEhEKCXByb2R1Y3RJ",
            "ZBgDIAEoCRIWCg5wcm9kdWN0R3JvdXBJZBgEIAEoCUIpCidjb20uZ3Vlc3Rt",
            "ZS5wbGF0Zm9ybS5ncnBjLmFwaS5kdG8uaW5wdXRiBnByb3RvMw=="));
      // The empty array means this descriptor depends on no other proto file. The outer
      // GeneratedClrTypeInfo passes null for file-level enums and extensions. Its nested entries
      // are matched to the descriptor's messages by position, so their order must equal the
      // declaration order. Within each entry, property names are matched to fields by index. For
      // example, IikoMenuPartInDtoV1 lists 8 names, Groups through Checksum, so its message must
      // declare exactly 8 fields in that order. IikoProductInDtoV1 lists 28 names, with Type at
      // index 5, and it is the only entry that names a nested enum, ProductType.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoMenuPartInDtoV1), global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoMenuPartInDtoV1.Parser, new[]{ "Groups", "Products", "PriceCategoryId", "PriceCategories", "HostTerminalsGroupId", "Sections", "QuickMenus", "Checksum" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoProductGroupInDtoV1), global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoProductGroupInDtoV1.Parser, new[]{ "Id", "ParentId", "Name", "MenuIndex", "BackgroundColor", "FontColor", "HasMenuImage" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoProductInDtoV1), global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoProductInDtoV1.Parser, new[]{ "Id", "ParentGroupId", "Number", "Name", "Description", "Type", "Price", "IsActive", "MenuIndex", "CanSetOpenPrice", "UseBalanceForSell", "MeasuringUnitName", "FoodValueCaloricity", "FoodValueProtein", "FoodValueFat", "FoodValueCarbohydrate", "Sizes", "SimpleModifiers", "GroupModifiers", "SectionIds", "Prices", "DefaultCourse", "Barcodes", "BackgroundColor", "FontColor", "Allergens", "HasMenuImage", "TemplateId" }, null, new[]{ typeof(global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoProductInDtoV1.Types.ProductType) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoProductSizeInDtoV1), global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoProductSizeInDtoV1.Parser, new[]{ "Id", "Name", "MenuIndex", "Price", "IsDefault" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoSimpleModifierInDtoV1), global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoSimpleModifierInDtoV1.Parser, new[]{ "ProductId", "MinAmount", "MaxAmount", "DefaultAmount", "FreeAmount", "MenuIndex", "AmountIndependentOfParentAmount" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoGroupModifierInDtoV1), global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoGroupModifierInDtoV1.Parser, new[]{ "GroupId", "MinAmount", "MaxAmount", "FreeAmount", "MenuIndex", "Items" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoChildModifierInDtoV1), global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoChildModifierInDtoV1.Parser, new[]{ "ProductId", "MinAmount", "MaxAmount", "DefaultAmount", "FreeAmount", "AmountIndependentOfParentAmount", "HideIfDefaultAmount" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoPriceCategoryInDtoV1), global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoPriceCategoryInDtoV1.Parser, new[]{ "Id", "Name" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoProductPriceInDtoV1), global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoProductPriceInDtoV1.Parser, new[]{ "PriceCategoryId", "SizeId", "Price" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoMenuSectionInDtoV1), global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoMenuSectionInDtoV1.Parser, new[]{ "Id", "TerminalsGroupId", "DefaultPriceCategoryId" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoQuickMenuInDtoV1), global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoQuickMenuInDtoV1.Parser, new[]{ "SectionId", "DayOfWeek", "Pages" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoQuickMenuPageInDtoV1), global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoQuickMenuPageInDtoV1.Parser, new[]{ "Name", "Cells" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoQuickMenuCellInDtoV1), global::Com.Zenretec.Platform.Protobuf.Dto.Input.IikoQuickMenuCellInDtoV1.Parser, new[]{ "Row", "Column", "ProductId", "ProductGroupId" }, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
