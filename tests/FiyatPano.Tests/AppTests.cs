/*
 * End-to-end tests that start the app through Phone against TdsServer and check the tabs, theme,
 * notifications, contact links, price board, calculator and history. One Database fixture, a fresh
 * SQLite file behind a TDS listener on a free port, serves every test in the class; each
 * constructor empties TBL_FIYAT and points FIYATPANO_DB at that port. Parallel runs are off
 * because tests share the fixture, the environment variable and the static dispatcher, preference
 * and launcher defaults each Phone replaces. A tab must be rendered before its numbered controls
 * can be driven.
 */
using FiyatPano.Host;
using FiyatPano.SqlServer;
using FiyatPano.ViewModels;
using FiyatPano.Views;
using Microsoft.Data.Sqlite;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using OneSignalSDK.DotNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FiyatPano.Tests
{
    // The SQL Server stand-in on a free port, serving a new SQLite file.
    public class Database
    {
        public string File { get; } = Path.Combine(Path.GetTempPath(), $"fiyatpano-{Guid.NewGuid()}.db");
        public TdsServer Server { get; }

        /// <summary>
        /// Port 0 lets the system choose a free port, which Server.Port reports afterwards.
        /// </summary>
        public Database() => Server = new TdsServer(0, File);

        public void Execute(string sql)
        {
            using var connection = new SqliteConnection($"Data Source={File}");
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        // A row whose KULCE is the given price and whose n-th price column after it is price + n.
        public void Insert(string time, int price) =>
            Execute($"INSERT INTO TBL_FIYAT VALUES ('{time}', {string.Join(", ", Enumerable.Range(price, 15))})");
    }

    public class AppTests : IClassFixture<Database>
    {
        readonly Database database;
        /// <summary>
        /// GetTempFileName creates an empty file and xUnit builds a new instance per test, so each
        /// test starts with no saved preferences, while two Start calls in one test share the file.
        /// </summary>
        readonly string preferences = Path.GetTempFileName();

        public AppTests(Database database)
        {
            this.database = database;
            database.Execute("DELETE FROM TBL_FIYAT");
            // Encrypt=False because the TDS server's pre-login reply offers no encryption; tests
            // that change this variable are undone by the next constructor.
            Environment.SetEnvironmentVariable("FIYATPANO_DB",
                $"Data Source=127.0.0.1,{database.Server.Port};Initial Catalog=28ALTIN;User ID=app_user;Password=test;Encrypt=False");
        }

        Phone Start() => new Phone(preferences);

        static void WaitFor(Phone phone, Func<bool> condition)
        {
            // The condition runs on the UI thread through Run, so it reads view-model state
            // without racing the app; 200 tries of 50 ms fail the test after about ten seconds.
            for (var tries = 0; !phone.Run(condition); tries++)
            {
                Assert.True(tries < 200, "timed out");
                Thread.Sleep(50);
            }
        }

        static T ViewModel<T>(Phone phone, int tab) => (T)phone.Open(tab).BindingContext;

        static void Use(Phone phone, int tab, params string[] commands)
        {
            phone.Do($"t {tab}");
            // Render comes first because it numbers the controls the commands refer to; tab here
            // is 1-based like the t command, while Open and ViewModel take 0-based indexes.
            phone.Render();
            foreach (var command in commands) phone.Do(command);
        }

        [Fact]
        public void AppStartsWithFourTabsAndEveryPageOpens()
        {
            var phone = Start();

            Assert.Equal(new[] { "Fiyat Panosu", "Hesapla", "Geçmiş", "Ayarlar" }, phone.Shell.CurrentItem.Items.Select(tab => tab.Title));
            Assert.IsType<PriceBoardPage>(phone.Open(0));
            Assert.IsType<CalculatorPage>(phone.Open(1));
            Assert.IsType<HistoryPage>(phone.Open(2));
            Assert.IsType<SettingsPage>(phone.Open(3));
            Assert.Contains("== Ayarlar (background #F2F2F7)", phone.Render());
        }

        [Fact]
        public void DarkModeIsSavedSwitchesTheThemeAndHoldsAfterARestart()
        {
            var phone = Start();
            // Control 1 on the settings tab is the dark-mode switch; one flip applies the theme at
            // once and saves it.
            Use(phone, 4, "1");

            Assert.Equal(AppTheme.Dark, Microsoft.Maui.Controls.Application.Current.UserAppTheme);
            Assert.Contains("is_dark_mode=True", File.ReadAllText(preferences));
            Assert.Contains("background #121212", phone.Render());

            // A second Phone on the same preferences file stands for a restart, so App's
            // constructor reads is_dark_mode again.
            var restarted = Start();
            Assert.Equal(AppTheme.Dark, Microsoft.Maui.Controls.Application.Current.UserAppTheme);
            restarted.Do("t 4");
            Assert.Contains("<1> switch: on", restarted.Render());
            Assert.Contains("background #121212", restarted.Render());
        }

        [Fact]
        public void NotificationsAreSavedAndOptThePushSubscriptionOutAndIn()
        {
            var phone = Start();
            // Control 2 is the notifications switch, which starts on, so one flip opts out and a
            // second opts back in.
            Use(phone, 4, "2");
            Assert.False(OneSignal.User.PushSubscription.OptedIn);
            Assert.Contains("notifications_enabled=False", File.ReadAllText(preferences));

            phone.Do("2");
            Assert.True(OneSignal.User.PushSubscription.OptedIn);
            Assert.Contains("notifications_enabled=True", File.ReadAllText(preferences));
        }

        [Fact]
        public void ContactLinksOpenTheMailAndWebAddresses()
        {
            var phone = Start();
            Use(phone, 4, "3", "4");

            Assert.Equal(new[] { "mailto:info@jewellers-association.example", "https://www.jewellers-association.example" }, phone.Opened);
        }

        [Fact]
        public void PriceBoardShowsTheNewestTwoRowsAcrossDays()
        {
            // The newest row (3100) is current and the one before it (3000) is the comparison, so
            // the 2000 row plays no part; as that row is from another day, its time is shown with
            // its date.
            database.Insert("2026-12-12 09:00:00", 2000);
            database.Insert("2026-12-13 17:00:00", 3000);
            database.Insert("2026-12-14 10:30:00", 3100);
            var phone = Start();
            var board = ViewModel<PriceBoardViewModel>(phone, 0);
            WaitFor(phone, () => board.HasGold != null);

            Assert.Equal(new DateTime(2026, 12, 14, 10, 30, 0).ToString("dd MMMM yyyy HH:mm"), board.CurrentDateTime);
            Assert.Equal(("Has Altın", 3100m, 3000m, "▲", Colors.Green, "13.12.2026 - 17:00"),
                (board.HasGold.Name, board.HasGold.SellPrice, board.HasGold.YesterdaySellPrice, board.HasGold.TrendIcon, board.HasGold.TrendColor, board.HasGold.YesterdayDateTime));
            var names = new[] { "1 Gr. 24 Ayar", "22 Ayar Bilezik", "Reşat Lira", "Ata Cumhuriyet", "Ata Yarım", "Ata Çeyrek", "Ziynet Çeyrek" };
            // Insert puts price + n in the n-th column after KULCE, so from the 3100 row type i
            // buys at 3101 + 2i and sells at 3102 + 2i; Reşat Lira (i = 2) gives 3105 and 3106.
            Assert.Equal(names.Select((name, i) => (name, 3101m + 2 * i, 3102m + 2 * i, 3001m + 2 * i, 3002m + 2 * i)),
                board.GoldPrices.Select(p => (p.Name, p.BuyPrice, p.SellPrice, p.YesterdayBuyPrice, p.YesterdaySellPrice)));
        }

        [Fact]
        public void PriceBoardShowsAFallOnTheSameDayAndRefreshPicksUpANewRow()
        {
            // Both rows are on one day, so the comparison shows only its time; 3000 below 3100
            // gives the fall.
            database.Insert("2026-12-14 09:00:00", 3100);
            database.Insert("2026-12-14 10:30:00", 3000);
            var phone = Start();
            var board = ViewModel<PriceBoardViewModel>(phone, 0);
            WaitFor(phone, () => board.HasGold != null);
            Assert.Equal(("▼", Colors.Red, "09:00"), (board.HasGold.TrendIcon, board.HasGold.TrendColor, board.HasGold.YesterdayDateTime));

            database.Insert("2026-12-14 11:00:00", 3200);
            // Control 1 on the first tab is the pull-to-refresh view; setting IsRefreshing starts
            // the reload.
            Use(phone, 1, "1");
            WaitFor(phone, () => board.HasGold.SellPrice == 3200m);
            // The 11:00 row at 3200 is now current and the 10:30 row at 3000 the comparison, so
            // the trend turns up.
            Assert.Equal(("▲", "10:30", 3201m), (board.HasGold.TrendIcon, board.HasGold.YesterdayDateTime, board.GoldPrices[0].BuyPrice));
        }

        [Fact]
        public void CalculatorMultipliesThePickedTypeAndTakesANonNumberAsZero()
        {
            database.Insert("2026-12-14 10:30:00", 3100);
            var phone = Start();
            var calculator = ViewModel<CalculatorViewModel>(phone, 1);
            WaitFor(phone, () => calculator.GoldTypes.Count == 7);

            // Picks option 3 (Reşat Lira) and types 2.5, so each total is that type's price times
            // 2.5.
            Use(phone, 2, "1 3", "2 2.5");
            Assert.Equal(("Reşat Lira", 3105m * 2.5m, 3106m * 2.5m), (calculator.SelectedGold.Name, calculator.TotalBuy, calculator.TotalSell));

            phone.Do("2 bir");
            Assert.Equal((0m, 0m), (calculator.TotalBuy, calculator.TotalSell));
        }

        [Fact]
        public void HistoryShowsTheDaysLastRowOrTheEmptyState()
        {
            // Of the two 13.12 rows, the later one (17:00, 3000) is the day's closing price; the
            // 14.12 row lies outside the picked day.
            database.Insert("2026-12-13 10:00:00", 2900);
            database.Insert("2026-12-13 17:00:00", 3000);
            database.Insert("2026-12-14 10:30:00", 3100);
            var phone = Start();
            var history = ViewModel<HistoryViewModel>(phone, 2);
            WaitFor(phone, () => !history.IsBusy);

            // Sets the date picker, then taps control 2, the button that loads the picked day.
            Use(phone, 3, "1 13.12.2026", "2");
            WaitFor(phone, () => !history.IsBusy);
            Assert.Equal(("Has Altın", 3000m, 7, 3005m, 3006m, " 13.12.2026 tarihli kapanış fiyatlarıdır.", true),
                (history.HasAltin.Name, history.HasAltin.SellPrice, history.HistoryList.Count, history.HistoryList[2].BuyPrice, history.HistoryList[2].SellPrice, history.FooterMessage, history.HasData));

            phone.Do("1 01.12.2026");
            phone.Do("2");
            WaitFor(phone, () => !history.IsBusy);
            Assert.True(history.IsEmpty);
            Assert.Contains("Seçilen tarihte kayıt bulunamadı.", phone.Render());
        }

        [Fact]
        public void WithTheServerUnreachableTheTabsStayEmpty()
        {
            // Nothing is expected to listen on port 1, and Connect Timeout=2 keeps each failed
            // attempt to about two seconds.
            Environment.SetEnvironmentVariable("FIYATPANO_DB", "Data Source=127.0.0.1,1;Encrypt=False;Connect Timeout=2");
            var phone = Start();
            var board = ViewModel<PriceBoardViewModel>(phone, 0);
            var history = ViewModel<HistoryViewModel>(phone, 2);
            WaitFor(phone, () => !board.IsRefreshing && !history.IsBusy);

            Assert.Null(board.HasGold);
            Assert.Empty(board.GoldPrices);
            Assert.True(history.IsEmpty);
            Assert.Empty(ViewModel<CalculatorViewModel>(phone, 1).GoldTypes);
        }
    }
}
