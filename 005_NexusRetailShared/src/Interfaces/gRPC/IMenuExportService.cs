/*
 * Defines a MagicOnion gRPC contract with one unary call that turns a menu export request into
 * export payloads.
 */
using MagicOnion;
using Nexus.Retail.Shared.Models.Integrations.MenuExport;

namespace Nexus.Retail.Shared.Interfaces.gRPC;

public interface IMenuExportService : IService<IMenuExportService>
{
    UnaryResult<MenuExportPayloads> GenerateMenuExportAsync(MenuExportRequest request);
}
