// Stand-in for the phone platform, which cannot run here: it does the device's part only.
// It gives MAUI a dispatcher (one UI thread), a preference store kept in a file and a launcher
// that prints the address it is asked to open; it calls MauiProgram.CreateMauiApp(), creates the
// app's window, prints the current tab as plain text and does a person's taps and typing.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace FiyatPano.Host
{
    public class Phone : SynchronizationContext, IDispatcher, IDispatcherProvider, IPreferences, ILauncher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Dictionary<string, string> preferences = new Dictionary<string, string>();
        readonly List<Element> controls = new List<Element>();
        readonly string preferencesFile;
        readonly Thread uiThread;

        public List<string> Opened { get; } = new List<string>();
        public Shell Shell { get; }
        public int Tab { get; private set; }

        public Phone(string preferencesFile)
        {
            this.preferencesFile = preferencesFile;
            if (File.Exists(preferencesFile))
                foreach (var pair in File.ReadAllLines(preferencesFile).Select(line => line.Split('=', 2)))
                    preferences[pair[0]] = pair[1];

            uiThread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var action in queue.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            uiThread.Start();

            DispatcherProvider.SetCurrent(this);
            SetDefault(typeof(Preferences), this);
            SetDefault(typeof(Launcher), this);
            Shell = Run(() =>
            {
                var app = (IApplication)MauiProgram.CreateMauiApp().Services.GetService(typeof(IApplication));
                return (Shell)((Window)app.CreateWindow(null)).Page;
            });
        }

        static void SetDefault(Type type, object implementation) =>
            type.GetMethod("SetDefault", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { implementation });

        public T Run<T>(Func<T> func)
        {
            if (!IsDispatchRequired) return func();
            var result = new TaskCompletionSource<T>();
            queue.Add(() =>
            {
                try { result.SetResult(func()); }
                catch (Exception e) { result.SetException(e); }
            });
            return result.Task.GetAwaiter().GetResult();
        }

        public Page Open(int tab) => Run(() =>
        {
            Tab = tab;
            Shell.CurrentItem.CurrentItem = Shell.CurrentItem.Items[tab];
            return (Page)Shell.CurrentItem.CurrentItem.CurrentItem.Content;
        });

        public string Render() => Run(() =>
        {
            var page = Open(Tab);
            controls.Clear();
            var text = new StringBuilder();
            var tabs = Shell.CurrentItem.Items.Select((s, i) => i == Tab ? $"[{i + 1} {s.Title}]" : $"{i + 1} {s.Title}");
            text.AppendLine("Tabs: " + string.Join("  ", tabs));
            text.AppendLine($"== {page.Title} (background {page.BackgroundColor?.ToArgbHex()})");
            Print(page, text);
            return text.ToString();
        });

        void Print(Element element, StringBuilder text)
        {
            if (element is VisualElement { IsVisible: false }) return;
            var line = element switch
            {
                Label label when label.GestureRecognizers.Count > 0 => Control(label, $"(tap) {label.Text}"),
                Label label => label.Text,
                Entry entry => Control(entry, $"entry: {entry.Text}"),
                Picker picker => Control(picker, $"picker: {(picker.SelectedIndex < 0 ? "" : picker.Items[picker.SelectedIndex])}  "
                    + string.Join("  ", picker.Items.Select((item, i) => $"{i + 1}) {item}"))),
                DatePicker datePicker => Control(datePicker, $"date: {datePicker.Date:dd.MM.yyyy}"),
                Switch toggle => Control(toggle, toggle.IsToggled ? "switch: on" : "switch: off"),
                Button button => Control(button, $"button: {button.Text}"),
                RefreshView refresh => Control(refresh, refresh.IsRefreshing ? "pull to refresh (refreshing)" : "pull to refresh"),
                ActivityIndicator indicator when indicator.IsRunning => "(loading)",
                _ => null
            };
            if (!string.IsNullOrEmpty(line)) text.AppendLine(line);

            if (element is ItemsView list)
            {
                foreach (var item in list.ItemsSource ?? Array.Empty<object>())
                {
                    var view = (Element)list.ItemTemplate.CreateContent();
                    view.BindingContext = item;
                    var itemText = new StringBuilder();
                    Print(view, itemText);
                    text.AppendLine("  - " + itemText.ToString().TrimEnd().ReplaceLineEndings(" | "));
                }
                return;
            }
            foreach (var child in ((IVisualTreeElement)element).GetVisualChildren())
                Print((Element)child, text);
        }

        string Control(Element element, string text)
        {
            controls.Add(element);
            return $"<{controls.Count}> {text}";
        }

        // A typed command: "t N" shows tab N; "N [value]" types into, picks, sets, flips, taps or pulls control N.
        public void Do(string command) => Run(() =>
        {
            var parts = command.Trim().Split(' ', 2);
            var value = parts.Length > 1 ? parts[1] : "";
            if (parts[0] == "t")
                return Open(int.Parse(value) - 1);
            switch (controls[int.Parse(parts[0]) - 1])
            {
                case Entry entry: entry.Text = value; break;
                case Picker picker: picker.SelectedIndex = int.Parse(value) - 1; break;
                case DatePicker datePicker: datePicker.Date = DateTime.ParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture); break;
                case Switch toggle: toggle.IsToggled = !toggle.IsToggled; break;
                case Button button: ((IButton)button).Clicked(); break;
                case RefreshView refresh: refresh.IsRefreshing = true; break;
                case Label label:
                    foreach (var tap in label.GestureRecognizers.OfType<TapGestureRecognizer>())
                        tap.Command?.Execute(tap.CommandParameter);
                    break;
            }
            return (object)null;
        });

        // SynchronizationContext and IDispatcher: everything the app posts runs on the one UI thread.
        public override void Post(SendOrPostCallback callback, object state) => queue.Add(() => callback(state));

        public bool IsDispatchRequired => Thread.CurrentThread != uiThread;

        public bool Dispatch(Action action)
        {
            queue.Add(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            Task.Delay(delay).ContinueWith(_ => queue.Add(action));
            return true;
        }

        /// <summary>
        /// Throws, while MAUI's own dispatchers return a working timer, so app code that creates a
        /// dispatcher timer fails here.
        /// </summary>
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();

        public IDispatcher GetForCurrentThread() => this;

        // IPreferences: kept as key=value lines in the file.
        public bool ContainsKey(string key, string sharedName = null) => preferences.ContainsKey(key);

        /// <summary>
        /// This and the other preference members ignore sharedName, so all shared stores are one
        /// dictionary, whereas MAUI keeps a separate store for each shared name.
        /// </summary>
        public void Remove(string key, string sharedName = null)
        {
            preferences.Remove(key);
            Save();
        }

        public void Clear(string sharedName = null)
        {
            preferences.Clear();
            Save();
        }

        public void Set<T>(string key, T value, string sharedName = null)
        {
            preferences[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
            Save();
        }

        public T Get<T>(string key, T defaultValue, string sharedName = null) =>
            preferences.TryGetValue(key, out var value) ? (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture) : defaultValue;

        void Save() => File.WriteAllLines(preferencesFile, preferences.Select(p => $"{p.Key}={p.Value}"));

        // ILauncher: prints the address instead of opening it.
        public Task<bool> OpenAsync(Uri uri)
        {
            Opened.Add(uri.OriginalString);
            Console.WriteLine($"[opened] {uri.OriginalString}");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Always true whatever the address, whereas MAUI asks the platform whether an installed
        /// app can handle it.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

        /// <summary>
        /// Throws, whereas MAUI's launcher opens the file in the app the platform chooses.
        /// </summary>
        public Task<bool> OpenAsync(OpenFileRequest request) => throw new NotSupportedException();
    }
}
