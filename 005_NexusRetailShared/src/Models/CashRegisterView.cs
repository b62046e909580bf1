/*
 * A MemoryPack-serializable view of a retail.CashRegister row that holds its device number, name,
 * Z report number and date, and open date.
 */
using MemoryPack;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models
{
    [MemoryPackable]
    [Table("CashRegister", Schema = "retail")]
    public partial class CashRegisterView
    {
        [Column("DeviceNumber")]
        public short DeviceNumber { get; set; }

        [Column("Name")]
        public string Name { get; set; } = String.Empty;

        [Column("ZetNumber")]
        public int ZetNumber { get; set; }

        /// <summary>
        /// The database column is spelled ZetRaportDate, and the property name differs from it.
        /// </summary>
        [Column("ZetRaportDate")]
        public DateTime ZetReportDate { get; set; }
        public DateTime? OpenDate { get; set; }

        /// <summary>
        /// Neither list is read from the table, and each starts empty rather than null.
        /// </summary>
        [NotMapped]
        public List<PointOfSaleView> PosViews { get; set; } = [];
        [NotMapped]
        public List<Order> Orders { get; set; } = [];
    }
}
