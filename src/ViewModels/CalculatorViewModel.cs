/*
 * Loads the newest row of the price table into a list of gold types and multiplies the selected
 * type's buy and sell prices by a typed amount. Setting either SelectedGold or Amount reruns
 * Calculate, which writes TotalBuy and TotalSell. The constructor starts the fetch without
 * awaiting it, so GoldTypes stays empty until the read finishes and the main-thread callback fills
 * it.
 */
using System;
using System.Collections.Generic;
using FiyatPano.Models;
using System.Collections.ObjectModel;
using Microsoft.Data.SqlClient;
using Microsoft.Maui.ApplicationModel;

namespace FiyatPano.ViewModels
{
    public class CalculatorViewModel : BaseViewModel
    {
        public ObservableCollection<GoldPrice> GoldTypes { get; set; }

        private GoldPrice _selectedGold;
        public GoldPrice SelectedGold
        {
            get => _selectedGold;
            set
            {
                _selectedGold = value;
                OnPropertyChanged(nameof(SelectedGold));
                Calculate();
            }
        }

        /// <summary>
        /// Starts at "1", so the first selected type shows the total for one unit.
        /// </summary>
        private string _amount = "1";
        public string Amount
        {
            get => _amount;
            set
            {
                _amount = value;
                OnPropertyChanged(nameof(Amount));
                Calculate();
            }
        }

        private decimal _totalBuy = 0.0M;
        public decimal TotalBuy
        {
            get => _totalBuy;
            set
            {
                _totalBuy = value;
                OnPropertyChanged(nameof(TotalBuy));
            }
        }

        private decimal _totalSell;
        public decimal TotalSell
        {
            get => _totalSell;
            set
            {
                _totalSell = value;
                OnPropertyChanged(nameof(TotalSell));
            }
        }

        /// <summary>
        /// Read from the FIYATPANO_DB environment variable, falling back to the built-in connection
        /// string when the variable is unset.
        /// </summary>
        private string connString = Environment.GetEnvironmentVariable("FIYATPANO_DB") ?? "Data Source=203.0.113.10,13000;Initial Catalog=28ALTIN;user id=app_user;Password=<password>;TrustServerCertificate=True;";

        public CalculatorViewModel()
        {
            GoldTypes = new ObservableCollection<GoldPrice>();
            FetchPricesFromSql();
        }

        /// <summary>
        /// Reads at most one row, the one with the greatest TARIH, and maps seven buy/sell column
        /// pairs to GoldPrice items. The items are built in a local list and only copied into the
        /// bound collection inside BeginInvokeOnMainThread.
        /// </summary>
        public async System.Threading.Tasks.Task FetchPricesFromSql()
        {
            // Any failure in opening, querying or converting ends in the empty catch. The
            // collection and totals then keep their earlier values.
            try
            {
                var tempList = new System.Collections.Generic.List<GoldPrice>();
                using (SqlConnection conn = new SqlConnection(connString))
                {
                    await conn.OpenAsync();
                    // Get the latest record (TOP 1)
                    string query = "SELECT TOP 1 KULCE, F22A_A, F22A_0, RLA, RLE, ACLA, ACLE, ACYA, ACYE, ACCA, ACCE, AZCA, AZCE,F1GR24_AL,F1GR24_SAT FROM TBL_FIYAT ORDER BY TARIH DESC";
                    
                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        // If the table has no rows, nothing is added. GoldTypes is then cleared
                        // while SelectedGold and the totals keep their previous values.
                        if (await reader.ReadAsync())
                        {
                            // Each entry pairs one buy column with one sell column. Null or DBNull
                            // values become 0 through GetSafeDecimal.
                            tempList.Add(new GoldPrice { Name = "1 Gr. 24 Ayar", BuyPrice = GetSafeDecimal(reader["F1GR24_AL"]), SellPrice = GetSafeDecimal(reader["F1GR24_SAT"]) });
                            tempList.Add(new GoldPrice { Name = "22 Ayar Bilezik", BuyPrice = GetSafeDecimal(reader["F22A_A"]), SellPrice = GetSafeDecimal(reader["F22A_0"]) });
                            tempList.Add(new GoldPrice { Name = "Reşat Lira", BuyPrice = GetSafeDecimal(reader["RLA"]), SellPrice = GetSafeDecimal(reader["RLE"]) });
                            tempList.Add(new GoldPrice { Name = "Ata Cumhuriyet", BuyPrice = GetSafeDecimal(reader["ACLA"]), SellPrice = GetSafeDecimal(reader["ACLE"]) });
                            tempList.Add(new GoldPrice { Name = "Ata Yarım", BuyPrice = GetSafeDecimal(reader["ACYA"]), SellPrice = GetSafeDecimal(reader["ACYE"]) });
                            tempList.Add(new GoldPrice { Name = "Ata Çeyrek", BuyPrice = GetSafeDecimal(reader["ACCA"]), SellPrice = GetSafeDecimal(reader["ACCE"]) });
                            tempList.Add(new GoldPrice { Name = "Ziynet Çeyrek", BuyPrice = GetSafeDecimal(reader["AZCA"]), SellPrice = GetSafeDecimal(reader["AZCE"]) });
                        }
                    }
                }

                MainThread.BeginInvokeOnMainThread(() => {
                    GoldTypes.Clear();
                    foreach (var item in tempList) GoldTypes.Add(item);
                    if (GoldTypes.Count > 0)
                    {
                        SelectedGold = GoldTypes[0]; // Triggers Calculate()
                        Calculate();
                    }
                });
            }
            catch (Exception)
            {
                // Basic error handling for offline
            }
        }

        /// <summary>
        /// Returns 0 for null or DBNull and otherwise calls Convert.ToDecimal, which throws for
        /// values it cannot convert. Such an exception ends in the caller's catch.
        /// </summary>
        private decimal GetSafeDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0.00M;
            return Convert.ToDecimal(value);
        }

        /// <summary>
        /// Parses Amount with decimal.TryParse under the current culture. For example, BuyPrice
        /// 2500 and Amount "2" give TotalBuy 5000. An empty or non-numeric Amount, or no selected
        /// gold, sets both totals to 0.
        /// </summary>
        private void Calculate()
        {
            if (SelectedGold != null && decimal.TryParse(Amount, out decimal parsedAmount))
            {
                // Alış ve Satış toplamlarının hesaplanışı
                TotalBuy = SelectedGold.BuyPrice * parsedAmount;
                TotalSell = SelectedGold.SellPrice * parsedAmount;
            }
            else
            {
                TotalBuy = 0;
                TotalSell = 0;
            }
        }
    }
}
