/*
 * Fetches the last price row stored on a user-picked date. It splits the row into a Has Altın
 * entry (sell price only, from KULCE) and a list of seven item prices. SearchCommand and the
 * constructor both run FetchHistoryFromSql, which IsBusy keeps from overlapping. IsBusy, IsEmpty
 * and HasAltin together decide HasData, and the footer text follows SelectedDate.
 */
using System;
using System.Collections.ObjectModel;
using FiyatPano.Models;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Data.SqlClient;
using Microsoft.Maui.ApplicationModel;

namespace FiyatPano.ViewModels
{
    public class HistoryViewModel : BaseViewModel
    {
        private GoldPrice _hasAltin;
        public GoldPrice HasAltin
        {
            get => _hasAltin;
            set
            {
                _hasAltin = value;
                OnPropertyChanged(nameof(HasAltin));
            }
        }

        public ObservableCollection<GoldPrice> HistoryList { get; set; }

        /// <summary>
        /// Defaults to the current moment. Only its Date part is sent to the query.
        /// </summary>
        private DateTime _selectedDate = DateTime.Now;
        public DateTime SelectedDate
        {
            get => _selectedDate;
            set
            {
                _selectedDate = value;
                OnPropertyChanged(nameof(SelectedDate));
                // The footer follows the picked date right away, whether or not a search is run
                // afterwards.
                UpdateFooterMessage();
            }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(HasData));
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        private bool _isEmpty;
        public bool IsEmpty
        {
            get => _isEmpty;
            set
            {
                _isEmpty = value;
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(HasData));
            }
        }

        /// <summary>
        /// True only after a finished fetch that found a row. During a search IsBusy makes it
        /// false, and for a date with no row IsEmpty is true and HasAltin null. HasAltin's setter
        /// does not raise HasData, so the fetch sets IsEmpty right after HasAltin to refresh
        /// bindings on it.
        /// </summary>
        public bool HasData => !IsBusy && !IsEmpty && HasAltin != null;

        private string _footerMessage;
        public string FooterMessage
        {
            get => _footerMessage;
            set
            {
                _footerMessage = value;
                OnPropertyChanged(nameof(FooterMessage));
            }
        }


        private string connString = Environment.GetEnvironmentVariable("FIYATPANO_DB") ?? "Data Source=203.0.113.10,13000;Initial Catalog=28ALTIN;user id=app_user;Password=<password>;TrustServerCertificate=True;";

        public ICommand SearchCommand { get; }

        public HistoryViewModel()
        {
            HistoryList = new ObservableCollection<GoldPrice>();
            // The command awaits the fetch. The constructor call below starts the same fetch
            // without awaiting it.
            SearchCommand = new Command(async () => await FetchHistoryFromSql());
            UpdateFooterMessage();
            FetchHistoryFromSql();
        }

        private void UpdateFooterMessage()
        {
            // Formats the date as day, month and year separated by dots, inside a fixed Turkish
            // sentence.
            FooterMessage = $" {SelectedDate:dd.MM.yyyy} tarihli kapanış fiyatlarıdır.";
        }

        /// <summary>
        /// Clears HistoryList before querying, so the list is already empty while the query runs
        /// and stays empty if it fails.
        /// </summary>
        public async System.Threading.Tasks.Task FetchHistoryFromSql()
        {
            // Returns at once while a fetch is running. The flag is only cleared when the queued
            // callback in finally runs on the main thread.
            if (IsBusy) return;
            IsBusy = true;
            IsEmpty = false;
            HistoryList.Clear();

            try
            {
                GoldPrice tempHasAltin = null;
                var tempList = new System.Collections.Generic.List<GoldPrice>();

                    using (SqlConnection conn = new SqlConnection(connString))
                    {
                        await conn.OpenAsync();
                        // CAST(TARIH AS DATE) matches on calendar day only. TOP 1 with ORDER BY
                        // TARIH DESC then picks the last row stored for that day.
                        string query = @"SELECT TOP 1 KULCE, F22A_A, F22A_0, RLA, RLE, ACLA, ACLE, ACYA, ACYE, ACCA, ACCE, AZCA, AZCE,F1GR24_AL,F1GR24_SAT 
                                     FROM TBL_FIYAT 
                                     WHERE CAST(TARIH AS DATE) = @SelectedDate
                                     ORDER BY TARIH DESC";
                        
                        using (SqlCommand cmd = new SqlCommand(query, conn))
                        {
                            // Passed as a parameter with its time dropped, so a picker value of
                            // 14:30 on some day is sent as midnight of that day.
                            cmd.Parameters.AddWithValue("@SelectedDate", SelectedDate.Date);
                            using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                            {
                                if (await reader.ReadAsync())
                                {
                                    // Has Altın gets only a sell price. BuyPrice 0 makes its
                                    // BuyPriceDisplay empty.
                                    tempHasAltin = new GoldPrice { Name = "Has Altın", BuyPrice = 0.0M, SellPrice = GetSafeDecimal(reader["KULCE"]) };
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
                    }

                    MainThread.BeginInvokeOnMainThread(() => {
                        HasAltin = tempHasAltin;
                        foreach(var item in tempList) HistoryList.Add(item);
                        // A date with no row leaves tempHasAltin null, so IsEmpty becomes true and
                        // HasData false.
                        IsEmpty = (tempHasAltin == null);
                        UpdateFooterMessage();
                    });
            }
            catch (Exception)
            {
                // On failure the list stays cleared from before the query, and the view switches
                // to its empty state.
                MainThread.BeginInvokeOnMainThread(() => IsEmpty = true);
            }
            finally
            {
                // Runs on success and failure alike. Because the reset is queued, a search started
                // before the callback runs still stops at the IsBusy check.
                MainThread.BeginInvokeOnMainThread(() => IsBusy = false);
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
