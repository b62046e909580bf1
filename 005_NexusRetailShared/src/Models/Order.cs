/*
 * Order is an entity for the retail.Orders table, declared with Entity Framework data annotations,
 * and it is also serializable with MemoryPack. Stored columns carry no NotMapped attribute.
 * NotMapped members without MemoryPackIgnore are not stored but still travel in serialized
 * payloads. Members with both attributes exist only on the in-memory instance. OrderFinalized is
 * derived from two stored statuses.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MemoryPack;
using Nexus.Retail.Shared.Enums;

namespace Nexus.Retail.Shared.Models;

[Table("Orders", Schema = "retail")]
[MemoryPackable]
public partial class Order
{
    /// <summary>
    /// The primary key is a decimal that the database generates as an identity, exposed as Id but
    /// stored in the OrderId column.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [Column("OrderId")]
    public decimal Id { get; set; }

    [Required]
    [StringLength(50)]
    public string OrderNumber { get; set; } = string.Empty;

    [Required]
    [Column(TypeName = "varchar(50)")]
    public OrderStatus OrderStatus { get; set; }

    [Required]
    [Column(TypeName = "varchar(50)")]
    public DiningOptions DiningOption { get; set; }

    [Column(TypeName = "varchar(50)")]
    public PaymentMethods PaymentMethod { get; set; }

    [Column(TypeName = "varchar(50)")]
    public PaymentStatus PaymentStatus { get; set; }

    [Column(TypeName = "varchar(50)")]
    public CreateOrderStatus CreateOrderStatus { get; set; }

    [Column(TypeName = "varchar(50)")]
    public ReceiptStatus ReceiptStatus { get; set; }

    [Required]
    public DateTime OrderDate { get; set; }

    public DateTime StatusLastChangedTimestamp { get; set; }

    [Required]
    [Column(TypeName = "numeric(18,2)")]
    public decimal OrderTotal { get; set; }

    /// <summary>
    /// This fixed six-character value is one of the three parts of the composite foreign key to
    /// FiscalReceiptView.
    /// </summary>
    [Required]
    [Column(TypeName = "char(6)")]
    public string ReceiptYearMonth { get; set; } = string.Empty;

    [Required]
    public short ReceiptWorkplaceId { get; set; }

    [Required]
    [Column(TypeName = "numeric(18,0)")]
    public decimal ReceiptId { get; set; }

    /// <summary>
    /// The key list ties ReceiptWorkplaceId, ReceiptId and ReceiptYearMonth together as one
    /// composite foreign key. The navigation stays null unless the view row is loaded.
    /// </summary>
    [ForeignKey("ReceiptWorkplaceId, ReceiptId, ReceiptYearMonth")]
    public FiscalReceiptView? FiscalReceiptView { get; set; }

    [StringLength(255)]
    public string? UserId { get; set; }

    [Column(TypeName = "numeric(18,0)")]
    public decimal? PartnerId { get; set; }

    [Column(TypeName = "smallint")]
    public short? PartnerWorkplaceId { get; set; }

    [Column(TypeName = "numeric(18,0)")]
    public decimal? PosId { get; set; }

    public bool IsPrinted { get; set; }

    [Required]
    [Column(TypeName = "varchar(50)")]
    public InvoiceStatus InvoiceStatus { get; set; }

    public decimal? InvoiceId { get; set; }

    /// <summary>
    /// Invoice details are not stored in the database, but MemoryPack still serializes them.
    /// </summary>
    [NotMapped]
    public InvoiceInformation? InvoiceInformation { get; set; }

    /// <summary>
    /// This member is neither persisted nor serialized, so it is lost whenever the order is stored
    /// or serialized.
    /// </summary>
    [NotMapped]
    [MemoryPackIgnore]
    public string? SpecialMentions { get; set; }

    /// <summary>
    /// The order's product lines; the list can be null when they were not loaded or not supplied.
    /// </summary>
    public List<OrderProduct>? OrderProducts { get; set; }
    
    [NotMapped]
    public decimal? TableNumber { get; set; }
    
    [NotMapped]
    public string? LoungeName { get; set; }
    
    [NotMapped]
    public PushSubscriptionResult? PushSubscription { get; set; }
    
    [NotMapped]
    public decimal? TipAmount { get; set; }
    
    [NotMapped]
    public decimal? TotalValueSGRTax { get; set; }
    
    [NotMapped]
    [MemoryPackIgnore]
    public ExternalOrderProvider? ExternalProvider { get; set; }
    
    [NotMapped]
    public DateTime? EstimatedCourierPickupTime { get; set; }
    
    [NotMapped]
    [MemoryPackIgnore]
    public string? ExternalProviderStatus { get; set; }
    
    [NotMapped]
    public string? PickupCode { get; set; }
    
    /// <summary>
    /// Indicates if a print job is currently being processed for this order.
    /// </summary>
    [NotMapped]
    [MemoryPackIgnore]
    public bool IsPrintInProgress { get; set; }
    
    /// <summary>
    /// Timestamp when the print operation started.
    /// </summary>
    [NotMapped]
    [MemoryPackIgnore]
    public DateTime? PrintStartedAt { get; set; }
    
    /// <summary>
    /// Indicates if there was a print error for this order.
    /// </summary>
    [NotMapped]
    [MemoryPackIgnore]
    public bool HasPrintError { get; set; }
    
    [NotMapped]
    [MemoryPackIgnore]
    public string? DeliveryPlatform { get; set; }
    
    /// <summary>
    /// Indicates if this is a pre-order.
    /// </summary>
    [NotMapped]
    [MemoryPackIgnore]
    public bool IsPreOrder { get; set; }

    /// <summary>
    /// Both conditions must hold. For example, a Successful payment with any CreateOrderStatus
    /// other than OrderCreated still yields false.
    /// </summary>
    [NotMapped]
    public bool OrderFinalized => PaymentStatus == PaymentStatus.Successful && CreateOrderStatus == CreateOrderStatus.OrderCreated;

    /// <summary>
    /// Every new instance starts with this flag set to true, and it is neither persisted nor
    /// serialized.
    /// </summary>
    [NotMapped]
    [MemoryPackIgnore]
    public bool PrintNonFiscalReceipt { get; set; } = true;
}
