/*
 * Reads timed product sales and stores and queries hourly product popularity rows through a shared
 * AppDbContext. Raw sales come from a context method and are flattened into tuples.
 * SaveProductHourlyPopularityAsync replaces the whole popularity table with the rows it is given.
 * The read methods filter rows by a Gest key pair, then return them per hour or averaged per
 * product.
 */
using Microsoft.EntityFrameworkCore;
using Nexus.AI.Recommendations.Infrastructure.Data;

namespace Nexus.AI.Recommendations.Features.Popularity
{
    public class PopularityRepository
    {
        private readonly AppDbContext _context;

        public PopularityRepository(AppDbContext context)
        {
            _context = context;
            // The timeout is set on the injected context, so every later command through that
            // context instance gets 60 seconds.
            _context.Database.SetCommandTimeout(TimeSpan.FromSeconds(60));
        }

        public async Task<List<(decimal ProductId, short PunctLucru, string ProductName, decimal GestId, DateTime OrderTime)>> GetProductSalesWithTimeAsync()
        {
            var results = await _context.GetProductSalesWithTimeAsync();
            // Copies the five fields of each result into a tuple and keeps the source order.
            return results.Select(r => (r.ProductId, r.PunctLucru, r.ProductName, r.GestId, r.OrderTime)).ToList();
        }

        public async Task SaveProductHourlyPopularityAsync(List<ProductHourlyPopularity> popularityData)
        {
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Empties the table first, so after commit it holds only this call's rows, or none
                // if the list is empty.
                await _context.Database.ExecuteSqlRawAsync("TRUNCATE TABLE ai.product_hourly_popularity;");
                // Keeps the first row for each Gest, product and hour combination. If two rows
                // share all five values but differ in SalesCount, only the earlier one is saved.
                var uniqueData = popularityData
                    .DistinctBy(p => new { p.GestPunctLucru, p.GestId, p.ProductPunctLucru, p.ProductId, p.HourInterval })
                    .ToList<ProductHourlyPopularity>();
                if (uniqueData.Any())
                {
                    _context.ProductHourlyPopularities.AddRange(uniqueData);
                }
                await _context.SaveChangesAsync();
                // The truncate and the inserts commit together; any exception rolls both back and
                // is rethrown.
                await transaction.CommitAsync();
            }
            catch
            {
                await transaction.RollbackAsync();
                throw;
            }
        }

        public async Task<List<ProductHourlyPopularity>> GetProductHourlyPopularityAsync()
        {
            // Builds new objects from the seven listed columns; any other property keeps its
            // default value.
            return await _context.ProductHourlyPopularities
                .Select(p => new ProductHourlyPopularity
                {
                    ProductId = p.ProductId,
                    ProductPunctLucru = p.ProductPunctLucru,
                    GestId = p.GestId,
                    GestPunctLucru = p.GestPunctLucru,
                    HourInterval = p.HourInterval,
                    SalesCount = p.SalesCount,
                    PopularityScore = p.PopularityScore
                })
                .ToListAsync();
        }

        public async Task<List<ProductHourlyPopularity>> GetProductHourlyPopularityByGestAsync(short gestPunctLucru, decimal gestId)
        {
            return await _context.ProductHourlyPopularities
                .Where(p => p.GestPunctLucru == gestPunctLucru && p.GestId == gestId)
                .OrderByDescending(p => p.PopularityScore)
                .ToListAsync();
        }

        /// <summary>
        /// Averages each product's scores across its hour rows, so hours scoring 0.2 and 0.6 give
        /// 0.4. HourInterval and SalesCount stay at their defaults, and the top topCount products
        /// (10 by default) are returned.
        /// </summary>
        public async Task<List<ProductHourlyPopularity>> GetTopPopularProductsAsync(short gestPunctLucru, decimal gestId, int topCount = 10)
        {
            return await _context.ProductHourlyPopularities
                .Where(p => p.GestPunctLucru == gestPunctLucru && p.GestId == gestId)
                .GroupBy(p => new { p.ProductId, p.ProductPunctLucru })
                .Select(g => new ProductHourlyPopularity
                {
                    ProductId = g.Key.ProductId,
                    ProductPunctLucru = g.Key.ProductPunctLucru,
                    GestId = gestId,
                    GestPunctLucru = gestPunctLucru,
                    PopularityScore = g.Average(p => p.PopularityScore)
                })
                .OrderByDescending(p => p.PopularityScore)
                .Take(topCount)
                .ToListAsync();
        }
    }
}
