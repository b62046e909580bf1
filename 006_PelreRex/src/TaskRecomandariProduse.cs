/*
 * For each company selected for the task, opens an Entity Framework context on that company's
 * database and runs four recommendation computations in a fixed order: hourly popularity, products
 * bought together, semantic similarity, then nutritional similarity. The company loop works like
 * TaskProceduraSocietati. It skips a database that is updating or at another version, stops
 * between companies on cancellation, and logs and notifies a failing company without ending the
 * run. Each company gets its own context, which its four services share and which is disposed at
 * the end of its iteration.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Nexus.AI.Recommendations.Features.FrequentlyBoughtTogether;
using Nexus.AI.Recommendations.Features.NutritionalSimilarity;
using Nexus.AI.Recommendations.Features.Popularity;
using Nexus.AI.Recommendations.Features.SemanticSimilarity;
using Nexus.AI.Recommendations.Infrastructure.Data;
using System.Data;

namespace PelreRex
{
    /// <summary>
    /// For each company of the task, computes and saves the product recommendations in the company
    /// database: hourly popularity, products bought together, semantic and nutritional similarity.
    /// </summary>
    internal class TaskRecomandariProduse : TaskMain
    {
        /// <summary>
        /// Unlike TaskProceduraSocietati.Run, this override is async because each recommendation
        /// service is awaited.
        /// </summary>
        protected override async Task Run()
        {
            DataTable dtSocietati = _taskInfo.GetSocietatiTask();
            if (dtSocietati.Rows.Count == 0)
            {
                _log.Information("Nu exista societati selectate.");
                return;
            }

            foreach (DataRow rowSocietate in dtSocietati.Rows)
            {
                // The token is checked only here, so a company already started runs all its steps
                // before the loop stops.
                if (_token.IsCancellationRequested)
                {
                    break;
                }
                // A null denumire makes Trim throw here, outside the try, which ends the whole run
                // instead of notifying for one company.
                string denSoc = rowSocietate.Field<string>("denumire").Trim();
                ILogger log = _log.ForContext("Societate", denSoc);
                try
                {
                    if (Utile.IsUpdatingOrNotUpdated(denSoc, log)) { continue; }

                    // The service's connection, on the company database; the application role of
                    // PelreRex.ini (sql-approle-name, sql-approle-password) is set when given.
                    string connectionString = new SqlConnectionStringBuilder(Sql.ConnectionString) { InitialCatalog = denSoc }.ConnectionString;
                    var options = new DbContextOptionsBuilder<AppDbContext>().UseSqlServer(connectionString).UseAppRole(Program.Config).Options;
                    await using var context = new AppDbContext(options);

                    log.Information("Calculez popularitatea produselor pe ore");
                    // The steps run one after another on the same context. If one throws, the
                    // later ones are skipped for this company and the catch notifies it; steps
                    // already finished are not undone here.
                    await new PopularityService(new PopularityRepository(context)).ComputeAndSaveHourlyProductPopularityAsync();
                    log.Information("Calculez produsele cumparate impreuna");
                    await new FrequentlyBoughtTogetherService(new FrequentlyBoughtTogetherRepository(context)).ComputeAndSaveFrequentlyBoughtTogetherAsync();
                    log.Information("Calculez similaritatea semantica a produselor");
                    await new SemanticSimilarityService(new SemanticSimilarityRepository(context)).ComputeAndSaveSemanticSimilaritiesAsync();
                    log.Information("Calculez similaritatea nutritionala a produselor");
                    var nutritionalSimilarity = new NutritionalSimilarityService(new NutritionalSimilarityRepository(context));
                    // Unlike the other three steps, this one is two calls: the top similarities
                    // are computed first and the result is then passed to the save.
                    await nutritionalSimilarity.SaveNutritionalSimilaritiesAsync(await nutritionalSimilarity.ComputeTopNutritionalSimilaritiesAsync());
                    log.Information("Recomandarile produselor au fost salvate");
                }
                catch (Exception ex)
                {
                    // A failing company is logged and notified, and the next one still runs.
                    log.Error(ex, "{V}", ex.Message);
                    Utile.Notificare(_taskInfo, "Eroare recomandari produse", ex.Message, TipLog.Error, denSoc, "", true);
                }
            }
        }
    }
}
