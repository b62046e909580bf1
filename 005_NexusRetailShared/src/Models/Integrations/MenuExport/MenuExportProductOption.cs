/*
 * MemoryPack-serializable record of one product option in a menu export, with names and
 * descriptions held as string-keyed dictionaries. ExternalId starts null, unlike Id, and a null
 * SGRValue differs from zero.
 */
using MemoryPack;

namespace Nexus.Retail.Shared.Models.Integrations.MenuExport
{
    [MemoryPackable]
    public sealed partial class MenuExportProductOption
    {
        public string Id { get; set; } = string.Empty;

        public Dictionary<string, string> Names { get; set; } = new();

        public Dictionary<string, string> Descriptions { get; set; } = new();

        public decimal Price { get; set; }

        public bool IsAvailable { get; set; }

        public bool IsDefault { get; set; }

        public decimal VatPercentage { get; set; }

        public string ExternalId { get; set; }

        public int OrderIndex { get; set; }

        public decimal? SGRValue { get; set; }
    }
}
