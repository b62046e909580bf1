/*
 * Plain data holder pairing an article's numeric id, workplace id and code.
 */
namespace Nexus.Retail.Shared.Models;

public class ArticlesStockJson
{
	public decimal ArticleId { get; set; }
	public short ArticleWorkplaceId { get; set; }
	public string ArticleCode { get; set; }
}
