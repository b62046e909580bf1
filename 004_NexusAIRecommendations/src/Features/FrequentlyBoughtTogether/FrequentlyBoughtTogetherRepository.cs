/*
 * Builds per-receipt orders from sales receipts, their lines and products, replaces the stored
 * product-pair association table, and reads scored associations back by gest and main product.
 * GetOrdersWithProductsAsync returns the raw orders, SaveFrequentlyBoughtTogetherAsync clears and
 * reloads the whole table in one transaction, and the three read methods query those saved rows,
 * highest Score first. All of them share one injected AppDbContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Nexus.AI.Recommendations.Infrastructure.Data;
using Nexus.AI.Recommendations.Infrastructure.Models;
using System.Data;

namespace Nexus.AI.Recommendations.Features.FrequentlyBoughtTogether;

public class FrequentlyBoughtTogetherRepository
{
    private readonly AppDbContext _context;

    public FrequentlyBoughtTogetherRepository(AppDbContext context)
    {
        _context = context;

        // The 60-second timeout applies to every later command run through this injected context,
        // not only this repository's.
        _context.Database.SetCommandTimeout(TimeSpan.FromSeconds(60));
    }

    #region Associations

    public async Task<List<Order>> GetOrdersWithProductsAsync()
    {
        // Each join matches the id and PunctLucruGestiune together, so a line pairs only with a
        // receipt or product of the same punct lucru. Receipts with TipBon 5 or GestId 5116 are
        // dropped.
        var query = from bon in _context.BonuriVanzare
                    join linie in _context.LiniiBonuri
                          on new { bon.BonId, bon.PunctLucruGestiune } equals new { linie.BonId, linie.PunctLucruGestiune }
                    join produs in _context.Produse
                          on new { linie.ProdusId, linie.PunctLucruGestiune } equals new { produs.ProdusId, produs.PunctLucruGestiune }
                    where bon.TipBon != 5 && bon.GestId != 5116
                    select new
                    {
                        bon.BonId,
                        bon.GestId,
                        GestPunctLucru = bon.PunctLucruGestiune,
                        linie.ProdusId,
                        PunctLucru = linie.PunctLucruGestiune,
                        produs.Denumire,
                        OrderTime = bon.DataOraEmitere
                    };

        // The full join result is loaded into memory, and grouping then runs client-side.
        var rows = await query.ToListAsync();

        // The rows of one receipt become one Order with one Product per line. A product on two
        // lines appears twice, and receipts without lines are absent because the joins are inner
        // joins.
        var orders = rows
            .GroupBy(x => new { x.BonId, x.GestId, x.GestPunctLucru, x.OrderTime })
            .Select(g => new Order
            {
                IdBon = g.Key.BonId,
                IdGest = g.Key.GestId,
                GestPunctLucru = g.Key.GestPunctLucru,
                OrderTime = g.Key.OrderTime,
                Products = g.Select(p => new Product
                {
                    Id = p.ProdusId,
                    PunctLucru = p.PunctLucru,
                    Name = p.Denumire
                }).ToList()
            });

        return orders.ToList();
    }

    public async Task SaveFrequentlyBoughtTogetherAsync(List<FrequentlyBoughtTogether> frequentlyBoughtTogether)
    {
        // The truncate and the insert share this transaction, which commits only after SaveChanges
        // succeeds.
        using var transaction = await _context.Database.BeginTransactionAsync();

        try
        {
            // Truncate table and insert new records
            await _context.Database.ExecuteSqlRawAsync("TRUNCATE TABLE ai.frequently_bought_together;");

            // Score is not part of the key, so only the first entry per gest and product pair
            // survives. For example, with the same pair at 0.8 and then 0.5, only 0.8 is kept.
            var validAssociations = frequentlyBoughtTogether
                .DistinctBy(f => new
                {
                    f.GestPunctLucru,
                    f.GestId,
                    f.MainPunctLucru, 
                    f.MainProductId, 
                    f.RelatedPunctLucru, 
                    f.RelatedProductId
                })
                .ToList();

            // Empty input still truncates and commits, which leaves the table empty.
            if(validAssociations.Any())
            {
                await _context.FrequentlyBoughtTogether.AddRangeAsync(validAssociations);
            }

            // Save changes
            await _context.SaveChangesAsync();

            // Commit transaction
            await transaction.CommitAsync();
        }
        catch
        {
            // Rollback transaction
            await transaction.RollbackAsync();
            // Rethrows the original exception after the rollback.
            throw;
        }
    }

    public async Task<List<FrequentlyBoughtTogether>> GetTopFrequentlyBoughtTogetherAsync(
        short productPunctLucru, 
        decimal productId,
        short gestPunctLucru,
        decimal gestId,
        int topCount = 5)
    {
        // Ordering happens before Take, so the query returns the topCount highest-scored pairs for
        // this main product in this gest.
        var query = _context.FrequentlyBoughtTogether
            .Where(f =>
                f.MainPunctLucru == productPunctLucru &&
                f.MainProductId == productId &&
                f.GestPunctLucru == gestPunctLucru &&
                f.GestId == gestId)
            .OrderByDescending(f => f.Score)
            .Take(topCount);
        return await query.ToListAsync();
    }

    public async Task<List<FrequentlyBoughtTogether>> GetFrequentlyBoughtTogetherByGestAsync(short gestPunctLucru, decimal gestId)
    {
        // Returns every pair for the gest with no limit.
        var query = _context.FrequentlyBoughtTogether
            .Where(f =>
                f.GestPunctLucru == gestPunctLucru &&
                f.GestId == gestId)
            .OrderByDescending(f => f.Score);

        return await query.ToListAsync();
    }

    // For products that are not in current assoc table
    public async Task<List<FrequentlyBoughtTogether>> GetFrequentlyBoughtTogetherForProductListAsync(List<(short PunctLucru, decimal ProdusId)> products, short gestPunctLucru, decimal gestId)
    {
        // A list of composite keys does not translate to SQL: the gest's pairs are loaded and
        // matched to the product list in memory; an empty list returns nothing.
        var query = (await _context.FrequentlyBoughtTogether
            .Where(f => f.GestPunctLucru == gestPunctLucru && f.GestId == gestId)
            .ToListAsync())
            .Where(f => products.Any(p => p.PunctLucru == f.MainPunctLucru && p.ProdusId == f.MainProductId))
            .OrderByDescending(f => f.Score);

        // Each stored row is tested once, so duplicate entries in products do not duplicate the
        // results.
        return query.ToList();
    }
    #endregion
}
