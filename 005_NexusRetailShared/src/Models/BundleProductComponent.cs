using MemoryPack;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Nexus.Retail.Shared.Models
{
    /// <summary>
    /// Представляет собой объект, инкапсулирующий информацию о компоненте продукта, чей код номенклатуры совпадает с кодом номенклатуры продукта другого продукта.
    /// <para>
    /// Компонент продукта - это часть продукта, которая может быть использована для создания других продуктов.
    /// Код номенклатуры компонента продукта - это уникальный идентификатор компонента продукта, используемый для классификации и учета продуктов и компонентов в учетной системе.
    /// </para>
    /// </summary>
    [MemoryPackable]

    public partial class BundleProductComponent
    {
        /// <summary>
        /// Article references pair a workplace id with a decimal id, so both values are needed to
        /// identify the nomenclature.
        /// </summary>
        public short NomenclatureWorkplaceId { get; set; }
        public decimal NomenclatureId { get; set; }

        public string CodeNomenclature { get; set; }
        /// <summary>
        /// Unlike the other strings, this name has no default and may be null.
        /// </summary>
        public string ComponentNameRO { get; set; }

        /// <summary>
        /// Количество
        /// </summary>
        public decimal Quantity { get; set; }
        /// <summary>
        /// Скидка
        /// </summary>
        public decimal Discount { get; set; }
        /// <summary>
        /// Цена
        /// </summary>
        public decimal Price { get; set; }
    }
}
