/*
 * Holds one day's report as plain data: the date as text, total revenue, order count and a dish
 * ranking.
 */
using System.Collections.Generic;

namespace RestaurantOrderClient.Models;

public class DailyReportDto
{
    public string Date { get; set; }
    public decimal TotalRevenue { get; set; }
    public int OrderCount { get; set; }
    public List<DishRankDto> DishRanking { get; set; }
}
