/*
 * Holds one priced item with its current and previous buy and sell prices. It exposes those prices
 * as N2-formatted strings that go blank when a price is zero or negative. It also derives an arrow
 * and a color by comparing only the current sell price with the previous one.
 */
using System;
using Microsoft.Maui.Graphics;

namespace FiyatPano.Models
{
    public class GoldPrice
    {
        public string Name { get; set; }
        public decimal BuyPrice { get; set; }
        public decimal SellPrice { get; set; }
        public DateTime Date { get; set; }

        /// <summary>
        /// A price of 0 shows as an empty string, not 0.00. That covers the 0 that the view models
        /// store when a database field is null.
        /// </summary>
        public string BuyPriceDisplay => BuyPrice <= 0 ? "" : BuyPrice.ToString("N2");
        public string SellPriceDisplay => SellPrice <= 0 ? "" : SellPrice.ToString("N2");

        public decimal YesterdayBuyPrice { get; set; }
        public decimal YesterdaySellPrice { get; set; }
        public string YesterdayDateTime { get; set; }
        public string YesterdayBuyDisplay => YesterdayBuyPrice <= 0 ? "" : YesterdayBuyPrice.ToString("N2");
        public string YesterdaySellDisplay => YesterdaySellPrice <= 0 ? "" : YesterdaySellPrice.ToString("N2");

        /// <summary>
        /// IsNotHasGold is the negation of IsHasGold, so a view can bind to either state without a
        /// converter.
        /// </summary>
        public bool IsHasGold { get; set; }
        public bool IsNotHasGold => !IsHasGold;

        public string TrendIcon
        {
            get
            {
                // Only sell prices are compared. For example, 105 against 100 gives ▲. If
                // YesterdaySellPrice was never set it stays 0, so any positive sell price shows ▲.
                if (SellPrice > YesterdaySellPrice) return "▲";
                else if (SellPrice < YesterdaySellPrice) return "▼";
                return ""; // Eşitse veya hesaplanamıyorsa boş
            }
        }

        public Color TrendColor
        {
            get
            {
                // Follows the same comparison as TrendIcon, so an item with ▲ is green, one with ▼
                // is red, and an empty icon is gray.
                if (SellPrice > YesterdaySellPrice) return Colors.Green;
                else if (SellPrice < YesterdaySellPrice) return Colors.Red;
                return Colors.Gray;
            }
        }
    }
}
