/*
 * Builds the live price board from the two newest rows of the price table. The first row is the
 * current price and the second the comparison point for each item's trend. Every GoldPrice carries
 * both sets of prices plus a label for when the comparison row was stored, and Has Altın is kept
 * apart in HasGold. RefreshCommand and the constructor run the same fetch, and IsRefreshing is
 * true while it runs.
 */
using System;
using System.Collections.ObjectModel;
using FiyatPano.Models;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Data.SqlClient;
using System.Data;
using Microsoft.Maui.ApplicationModel;

namespace FiyatPano.ViewModels
{
    public class PriceBoardViewModel : BaseViewModel
    {
        public ObservableCollection<GoldPrice> GoldPrices { get; set; }

        private GoldPrice _hasGold;
        public GoldPrice HasGold
        {
            get => _hasGold;
            set
            {
                _hasGold = value;
                OnPropertyChanged(nameof(HasGold));
            }
        }

        public ICommand RefreshCommand { get; }

        private string _currentDateTime;
        public string CurrentDateTime
        {
            get => _currentDateTime;
            set
            {
                _currentDateTime = value;
                OnPropertyChanged(nameof(CurrentDateTime));
            }
        }

        private string _yesterdayDateTime;
        public string YesterdayDateTime
        {
            get => _yesterdayDateTime;
            set
            {
                _yesterdayDateTime = value;
                OnPropertyChanged(nameof(YesterdayDateTime));
            }
        }

        private bool _isRefreshing;
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set => SetProperty(ref _isRefreshing, value);
        }

        /// <summary>
        /// Read from the FIYATPANO_DB environment variable, falling back to the built-in connection
        /// string when the variable is unset.
        /// </summary>
        private string connString = Environment.GetEnvironmentVariable("FIYATPANO_DB") ?? "Data Source=203.0.113.10,13000;Initial Catalog=28ALTIN;user id=app_user;Password=<password>;TrustServerCertificate=True;";

        public PriceBoardViewModel()
        {
            GoldPrices = new ObservableCollection<GoldPrice>();
            RefreshCommand = new Command(async () => await FetchPricesFromSql());
            FetchPricesFromSql();
        }

        public async System.Threading.Tasks.Task FetchPricesFromSql()
        {
            // Set before the try, so the finally always pairs it with a reset, even when opening
            // the connection fails.
            IsRefreshing = true;
            try
            {
                using (SqlConnection conn = new SqlConnection(connString))
                {
                        await conn.OpenAsync();
                        // En son 2 kaydı çekiyoruz (Bugün ve Dünsatışlar için)
                        string query = "SELECT TOP 2 TARIH, KULCE, F22A_A, F22A_0, RLA, RLE, ACLA, ACLE, ACYA, ACYE, ACCA, ACCE, AZCA, AZCE,F1GR24_AL,F1GR24_SAT FROM TBL_FIYAT ORDER BY TARIH DESC";
                        
                        using (SqlCommand cmd = new SqlCommand(query, conn))
                        {
                            using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                            {
                                // Each row is copied into a dictionary keyed by column name,
                                // because the reader only exposes its current row. Both rows must
                                // still be readable after the loop.
                                var rows = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
                                while (await reader.ReadAsync())
                                {
                                    var row = new System.Collections.Generic.Dictionary<string, object>();
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        // GetValue yields DBNull.Value for SQL NULL, which
                                        // GetSafeDecimal later turns into 0.
                                        row[reader.GetName(i)] = reader.GetValue(i);
                                    }
                                    rows.Add(row);
                                }

                                // With an empty table nothing is assigned, so the board keeps
                                // whatever it showed before.
                                if (rows.Count > 0)
                                {
                                    var latest = rows[0];
                                    // With a single row every current and previous price is equal,
                                    // so every TrendIcon is empty and every TrendColor gray.
                                    var previous = rows.Count > 1 ? rows[1] : rows[0]; // Eğer sonuç sadece 1 adet ise, önceki de aynı olur
                                    
                                    // Convert.ToDateTime throws for a NULL TARIH. The exception
                                    // ends in the catch, leaving the board unchanged.
                                    DateTime dtLatest = Convert.ToDateTime(latest["TARIH"]);
                                    DateTime dtPrevious = Convert.ToDateTime(previous["TARIH"]);

                                    string yesterdayDisplay;
                                    // When both rows fall on the same day only the time is shown,
                                    // for example 09:15. Rows from different days add the date in
                                    // dd.MM.yyyy - HH:mm form.
                                    if (dtLatest.Date == dtPrevious.Date)
                                    {
                                        yesterdayDisplay = dtPrevious.ToString("HH:mm");
                                    }
                                    else
                                    {
                                        yesterdayDisplay = dtPrevious.ToString("dd.MM.yyyy - HH:mm");
                                    }

                                    var tempList = new System.Collections.Generic.List<GoldPrice>();
                                    
                                    // Has Altın
                                    var fetchedHasGold = new GoldPrice 
                                    { 
                                        Name = "Has Altın", 
                                        BuyPrice = 0.0M, // Has altında alış gösterilmez
                                        SellPrice = GetSafeDecimal(latest["KULCE"]), 
                                        YesterdayBuyPrice = 0.0M,
                                        YesterdaySellPrice = GetSafeDecimal(previous["KULCE"]), 
                                        YesterdayDateTime = yesterdayDisplay
                                    };
                                    
                                    // Each item reads the same buy and sell columns from both
                                    // rows. For example, a latest F1GR24_SAT of 3100 against a
                                    // previous 3050 gives a green ▲.
                                    tempList.Add(new GoldPrice { Name = "1 Gr. 24 Ayar", BuyPrice = GetSafeDecimal(latest["F1GR24_AL"]), SellPrice = GetSafeDecimal(latest["F1GR24_SAT"]), YesterdayBuyPrice = GetSafeDecimal(previous["F1GR24_AL"]), YesterdaySellPrice = GetSafeDecimal(previous["F1GR24_SAT"]), YesterdayDateTime = yesterdayDisplay });
                                    tempList.Add(new GoldPrice { Name = "22 Ayar Bilezik", BuyPrice = GetSafeDecimal(latest["F22A_A"]), SellPrice = GetSafeDecimal(latest["F22A_0"]), YesterdayBuyPrice = GetSafeDecimal(previous["F22A_A"]), YesterdaySellPrice = GetSafeDecimal(previous["F22A_0"]), YesterdayDateTime = yesterdayDisplay });
                                    tempList.Add(new GoldPrice { Name = "Reşat Lira", BuyPrice = GetSafeDecimal(latest["RLA"]), SellPrice = GetSafeDecimal(latest["RLE"]), YesterdayBuyPrice = GetSafeDecimal(previous["RLA"]), YesterdaySellPrice = GetSafeDecimal(previous["RLE"]), YesterdayDateTime = yesterdayDisplay });
                                    tempList.Add(new GoldPrice { Name = "Ata Cumhuriyet", BuyPrice = GetSafeDecimal(latest["ACLA"]), SellPrice = GetSafeDecimal(latest["ACLE"]), YesterdayBuyPrice = GetSafeDecimal(previous["ACLA"]), YesterdaySellPrice = GetSafeDecimal(previous["ACLE"]), YesterdayDateTime = yesterdayDisplay });
                                    tempList.Add(new GoldPrice { Name = "Ata Yarım", BuyPrice = GetSafeDecimal(latest["ACYA"]), SellPrice = GetSafeDecimal(latest["ACYE"]), YesterdayBuyPrice = GetSafeDecimal(previous["ACYA"]), YesterdaySellPrice = GetSafeDecimal(previous["ACYE"]), YesterdayDateTime = yesterdayDisplay });
                                    tempList.Add(new GoldPrice { Name = "Ata Çeyrek", BuyPrice = GetSafeDecimal(latest["ACCA"]), SellPrice = GetSafeDecimal(latest["ACCE"]), YesterdayBuyPrice = GetSafeDecimal(previous["ACCA"]), YesterdaySellPrice = GetSafeDecimal(previous["ACCE"]), YesterdayDateTime = yesterdayDisplay });
                                    tempList.Add(new GoldPrice { Name = "Ziynet Çeyrek", BuyPrice = GetSafeDecimal(latest["AZCA"]), SellPrice = GetSafeDecimal(latest["AZCE"]), YesterdayBuyPrice = GetSafeDecimal(previous["AZCA"]), YesterdaySellPrice = GetSafeDecimal(previous["AZCE"]), YesterdayDateTime = yesterdayDisplay });

                                    // HasGold, the item list and the date label are replaced in
                                    // one main-thread callback, so they change together.
                                    MainThread.BeginInvokeOnMainThread(() => {
                                        HasGold = fetchedHasGold;
                                        GoldPrices.Clear();
                                        foreach (var item in tempList) GoldPrices.Add(item);
                                        // The MMMM pattern writes the month name in the current
                                        // culture.
                                        CurrentDateTime = dtLatest.ToString("dd MMMM yyyy HH:mm");
                                    });
                                }
                            }
                        }
                }
            }
            catch (Exception)
            {
                // Server yoksa veya hata oluşursa boş kalacaktır.
            }
            finally
            {
                // Runs after success, an empty result or a caught failure.
                IsRefreshing = false;
            }
        }

        /// <summary>
        /// Null or DBNull gives 0. Anything else goes through Convert.ToDecimal and may throw into
        /// the catch above.
        /// </summary>
        private decimal GetSafeDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0.00M;
            return Convert.ToDecimal(value);
        }
    }
}
