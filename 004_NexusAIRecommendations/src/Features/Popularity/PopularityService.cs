/*
 * Turns timed sales into per-hour popularity shares, then scores a product for a given time of day
 * from the stored shares. CalculateHourlyProductPopularityAsync counts sales per product, location
 * and hour, then divides each count by that hour's total across all products.
 * ComputeAndSaveHourlyProductPopularityAsync saves those rows. GetWeightedPopularityScoreAsync
 * reads the saved rows, so its result reflects the last save.
 */
using MathNet.Numerics.Distributions;

namespace Nexus.AI.Recommendations.Features.Popularity;

public class ProductHourlyPopularity
{
    public short ProductPunctLucru { get; set; }
    public decimal ProductId { get; set; }
    public short GestPunctLucru { get; set; }
    public decimal GestId { get; set; }
    public int HourInterval { get; set; }
    public int SalesCount { get; set; }
    public double PopularityScore { get; set; }
}

public class PopularityService
{
    private readonly PopularityRepository _repository;
    /// <summary>
    /// This is the spread of the weighting curve in hours. For a request on the half hour, about
    /// 68% of the weight falls on its own hour.
    /// </summary>
    private const double StandardDeviation = 0.5;

    public PopularityService(PopularityRepository repository)
    {
        _repository = repository;
    }

    public async Task<List<ProductHourlyPopularity>> CalculateHourlyProductPopularityAsync()
    {
        var salesData = await _repository.GetProductSalesWithTimeAsync();

        var hourlyData = new List<ProductHourlyPopularity>();

        // Only the hour of OrderTime is kept, so sales from every date fall into the same 24
        // buckets. ProductName is part of the key, so one ProductId recorded under two names
        // yields two rows.
        var groupedData = salesData
            .GroupBy(s => new
            {
                s.ProductId,
                s.PunctLucru,
                s.ProductName,
                s.GestId,
                HourInterval = s.OrderTime.Hour
            });

        foreach (var group in groupedData)
        {
            hourlyData.Add(new ProductHourlyPopularity
            {
                ProductId = group.Key.ProductId,
                ProductPunctLucru = group.Key.PunctLucru,
                GestId = group.Key.GestId,
                GestPunctLucru = group.Key.PunctLucru, //GestPunctLucru = ProductPunctLucru
                HourInterval = group.Key.HourInterval,
                SalesCount = group.Count(),
                PopularityScore = 0
            });
        }

        // This is the total sales of all products in each hour, so scores within
        // an hour sum to 1; e.g. 3 of 12 sales gives 0.25.
        var totalSalesPerHour = hourlyData
            .GroupBy(p => p.HourInterval)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.SalesCount));

        foreach (var product in hourlyData)
        {
            // The divisor is never zero, because every row comes from a group with at least one
            // sale. The share is narrowed through float before it is stored.
            product.PopularityScore = (float)((double)product.SalesCount / totalSalesPerHour[product.HourInterval]);
        }

        return hourlyData;
    }

    public async Task ComputeAndSaveHourlyProductPopularityAsync()
    {
        var popularityData = await CalculateHourlyProductPopularityAsync();

        await _repository.SaveProductHourlyPopularityAsync(popularityData);

        Console.WriteLine($"Saved {popularityData.Count} hourly popularity records.");
    }

    public async Task<double> GetWeightedPopularityScoreAsync(
       short productPunctLucru,
       decimal productId,
       short gestPunctLucru,
       decimal gestId,
       TimeSpan time)
    {
        var allPopularityData = await _repository.GetProductHourlyPopularityAsync();

        var productData = allPopularityData
            .Where(p => p.ProductPunctLucru == productPunctLucru && p.ProductId == productId && p.GestPunctLucru == gestPunctLucru && p.GestId == gestId)
            .ToList();

        if (!productData.Any())
        {
            return 0;
        }

        // Converts the time to fractional hours, so 14:30 becomes 14.5. Any days part of the
        // TimeSpan is ignored.
        var requestedHour = time.Hours + (time.Minutes / 60.0);

        Console.WriteLine($"Requested hour: {requestedHour}");

        var normalDistribution = new Normal(requestedHour, StandardDeviation);

        double weightedScore = 0;
        double totalWeight = 0;

        for (int hour = 0; hour < 24; hour++)
        {
            var hourData = productData.FirstOrDefault(p => p.HourInterval == hour);
            if (hourData == null) continue;

            // The weight is the curve's mass over [hour, hour+1]. For 14.5, hour 14 gets about
            // 0.683 and hours 13 and 15 get about 0.157 each. Hours do not wrap, so hour 0 gets
            // almost nothing for a request at 23:30.
            var weight = CalculateWeight(normalDistribution, hour, hour + 1);
            weightedScore += hourData.PopularityScore * weight;
            totalWeight += weight;
        }

        // Dividing by the weight of only the hours that have data gives a weighted average of the
        // product's shares. If that weight is zero, the method returns 0.
        return totalWeight > 0 ? weightedScore / totalWeight : 0;
    }

    private static double CalculateWeight(Normal distribution, double start, double end)
    {
        return distribution.CumulativeDistribution(end) - distribution.CumulativeDistribution(start);
    }
}
