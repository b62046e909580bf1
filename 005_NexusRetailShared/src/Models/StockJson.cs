using System;
using System.Collections.Generic;

namespace Nexus.Retail.Shared.Models
{
    /// <summary>
    /// Stock snapshot for one POS of a workplace at one date. Articles has no initializer and stays
    /// null until assigned.
    /// </summary>
    public class StockJson
    {
        public decimal ManagementId { get; set; }

        /// <summary>
        ///     Obtine/Seteaza sifrul punctului de lucru.
        /// </summary>
        public Int16 ManagementWorkplaceId { get; set; }

        /// <summary>
        ///     Obtine/Seteaza Identificatorul (Codul POS in cadrul punctului de lucru).
        /// </summary>
        public decimal PosId { get; set; }

        /// <summary>
        ///     Obtine/Seteaza data aferenta stock-ului.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        ///     Obtine/Seteaza articolele ce apartin punctului de lucru curent.
        /// </summary>
        public List<ArticlesStockJson> Articles { get; set; }
    }
}
