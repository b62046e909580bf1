/*
 * Report kinds for IPosService.PrintFiscalReportAsync; DailyClosure is zero.
 */
namespace Nexus.Retail.Shared.Enums;

public enum FiscalReportType
{
    DailyClosure,
    ReportX
}
