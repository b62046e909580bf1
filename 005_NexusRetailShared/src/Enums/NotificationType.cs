/*
 * Notification kinds read through INotifications.Type, numbered 0 to 10 in order. Inserting a
 * member shifts the number of every member after it.
 */
namespace Nexus.Retail.Shared.Enums;

public enum NotificationType
{
    AssistanceRequested,
    PrinterError,
    InsufficientStock,
    GenerateTransferNoteError,
    OpenPrinterError,
    InvalidAssociations,
    MissingUrlInIniFile,
    CardPaymentError,
    KioskDisconnected,
    GenerateZReportError,
    PrintZReportFailed
}
