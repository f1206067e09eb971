/*
 * Settings panel for transcription. It fills the model, language, thread, snap, auto-transcribe
 * and name controls from one TranscriptionSettings instance loaded per panel. The change handler
 * writes them back and saves only when a value actually differs. The _initializing flag suppresses
 * saving while the code itself repopulates controls: in the constructor, on load, after provider
 * download events and after a download click. The model list is rebuilt from the WhisperModels
 * catalog with each model's on-disk state. The download button, progress text and memory warning
 * follow the selected model. While loaded, the panel listens to the static WhisperModelProvider
 * download events and marshals them onto its dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvtaTec.Transcription;

namespace EvtaTec.RecorderPlayer.Views
{
    public partial class TranscriptionSettingsPanel
    {
        /// <summary>
        /// True while this panel's handlers are attached to the static provider events; it prevents
        /// double subscription and lets already-queued completion callbacks bail out after unload.
        /// </summary>
        private bool _subscribed;

        /// <summary>
        /// Binding wrapper over a catalog entry, adding the downloaded flag and display strings.
        /// </summary>
        private sealed class ModelItem
        {
            public WhisperModels.ModelInfo Info { get; set; }
            public string Id => Info.Id;
            public string Size
            {
                get
                {
                    // Uses decimal units: 466 gives "466 MB" and 1500 gives "1.5 GB".
                    return Info.ApproxMegabytes < 1000
                        ? string.Format("{0} MB", Info.ApproxMegabytes)
                        : string.Format("{0:0.#} GB", Info.ApproxMegabytes / 1000.0);
                }
            }
            public string Description => Info.Description;
            public bool IsDownloaded { get; set; }
            public bool IsSupported => Info.IsSupportedInThisProcess;
            public bool IsUnsupported => !IsSupported;
        }

        /// <summary>
        /// Value 0 means automatic thread count; ToString returns Label so the combo can display it
        /// directly.
        /// </summary>
        private sealed class ThreadCountItem
        {
            public int Value { get; set; }
            public string Label { get; set; }
            public override string ToString()
            {
                return Label;
            }
        }

      
        /// <summary>
        /// Loaded once per panel; this same instance is compared against and mutated by the change
        /// handler.
        /// </summary>
        private readonly TranscriptionSettings _settings = TranscriptionSettings.Load();
        private readonly string _modelDirectory = new TranscriptionOptions().ModelDirectory;

      
        /// <summary>
        /// Starts true so control events raised while the constructor assigns values do not trigger
        /// a save; it is cleared at the end of the constructor.
        /// </summary>
        private bool _initializing = true;

        public TranscriptionSettingsPanel()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            ModelDirText.Text = "Model cache: " + _modelDirectory;

            // Models — show descriptions so a new user knows what they're picking.
            RefreshModels(_settings.Model);

            // Language list from the shared table.
            LanguageCombo.Items.Add("auto — detect per channel");
            // Entries have the form "code — name"; SelectLanguage matches the "code " prefix and
            // SelectedLanguageCode cuts at " —".
            foreach (var kv in WhisperLanguages.All)
                LanguageCombo.Items.Add(kv.Key + " — " + kv.Value);
            SelectLanguage(_settings.Language);

            SnapCheck.IsOn = _settings.SnapToSpeech;
            AutoTranscribeCheck.IsOn = _settings.AutoTranscribeNewRecordings;
            MyNameBox.Text = _settings.EffectiveMyName;

            // Must precede SelectThreadCount, which casts ItemsSource to the list built here.
            PopulateThreadsCombo();
            SelectThreadCount(_settings.ThreadCount);

            _initializing = false;
        }

        
        /// <summary>
        /// Entry 0 is Auto and its label caps at eight, so on a 12-core PC it reads "up to 8
        /// threads". It is followed by explicit counts from 1 to ProcessorCount.
        /// </summary>
        private void PopulateThreadsCombo()
        {
            var items = new List<ThreadCountItem>();
            items.Add(new ThreadCountItem
            {
                Value = 0,
                Label = string.Format("Auto (recommended) — up to {0} threads on this PC",
                    Math.Min(Environment.ProcessorCount, 8))
            });
            for (var i = 1; i <= Environment.ProcessorCount; i++)
                items.Add(new ThreadCountItem { Value = i, Label = i == 1 ? "1 thread" : string.Format("{0} threads", i) });
            ThreadsCombo.ItemsSource = items;
        }

        private void SelectThreadCount(int value)
        {
            var items = (List<ThreadCountItem>)ThreadsCombo.ItemsSource;
            // A saved count with no matching entry, such as 16 on an 8-core PC, falls back to the
            // Auto entry.
            ThreadsCombo.SelectedItem = items.FirstOrDefault(i => i.Value == value) ?? items[0];
        }

        /// <summary>
        /// Show the catalog with each model's downloaded state and select the given id, falling back to "base".
        /// </summary>
        private void RefreshModels(string selectedId)
        {
            var items = new List<ModelItem>();
            foreach (var info in WhisperModels.All)
                items.Add(new ModelItem
                {
                    Info = info,
                    IsDownloaded = info.IsDownloaded(_modelDirectory)
                });
            ModelCombo.ItemsSource = items;
            // The id match ignores case; the fallback uses First, so the catalog must contain an
            // entry whose id is exactly "base".
            ModelCombo.SelectedItem = items.FirstOrDefault(m => string.Equals(m.Id, selectedId, StringComparison.OrdinalIgnoreCase))
                                      ?? items.First(m => m.Id == "base");
            // Runs after the selection is set, because the button state and warning read the
            // selected item.
            UpdateDownloadButton();
        }

        /// <summary>
        /// Listens to the provider's download progress, completion and failure while the panel is loaded,
        /// subscribing again each time the panel is shown.
        /// </summary>

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Load can fire more than once, so the flag keeps each handler attached only once.
            if (!_subscribed)
            {
                WhisperModelProvider.DownloadProgress += OnProviderProgress;
                WhisperModelProvider.DownloadCompleted += OnProviderFinished;
                WhisperModelProvider.DownloadFailed += OnProviderFinished;
                _subscribed = true;
            }
            // Re-reads the downloaded state each time the panel is shown, keeping the current
            // selection, with saving suppressed.
            _initializing = true;
            RefreshModels((ModelCombo.SelectedItem as ModelItem)?.Id ?? _settings.Model);
            _initializing = false;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (!_subscribed) return;
            WhisperModelProvider.DownloadProgress -= OnProviderProgress;
            WhisperModelProvider.DownloadCompleted -= OnProviderFinished;
            WhisperModelProvider.DownloadFailed -= OnProviderFinished;
            _subscribed = false;
        }

        /// <summary>
        /// A download event counts for the selection only when the model type matches and its path
        /// equals the path in this panel's model directory.
        /// </summary>
        private bool IsSelected(ModelDownloadEventArgs e)
        {
            var model = ModelCombo.SelectedItem as ModelItem;
            return model != null
                && model.Info.Type == e.ModelType
                && string.Equals(e.ModelPath, WhisperModelProvider.GetModelPath(model.Info.Type, _modelDirectory), StringComparison.OrdinalIgnoreCase);
        }

        private void OnProviderProgress(object sender, ModelDownloadEventArgs e)
        {
            // Progress text changes only for the selected model; other models' downloads are
            // ignored here.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsSelected(e))
                    DownloadText.Text = DownloadingLabel(e.Percent);
            }));
        }

        private void OnProviderFinished(object sender, ModelDownloadEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Callbacks queued before unload do nothing once the panel has unsubscribed.
                if (!_subscribed) return;
                _initializing = true;
                // Completion and failure both end here; the refresh shows whatever is on disk and
                // resets the button.
                RefreshModels((ModelCombo.SelectedItem as ModelItem)?.Id ?? _settings.Model);
                _initializing = false;
            }));
        }

        private static string DownloadingLabel(int? percent)
        {
            // A null percent, meaning the total size is unknown, shows the label without a number.
            return percent == null ? "Downloading…" : string.Format("Downloading… {0}%", percent.Value);
        }

        private void UpdateDownloadButton()
        {
            var model = ModelCombo.SelectedItem as ModelItem;

            // Already downloaded or unsupported → hide the button; don't nag them with a button that does nothing.
            DownloadButton.Visibility = model != null && (model.IsDownloaded || model.IsUnsupported)
                ? Visibility.Collapsed
                : Visibility.Visible;

            long bytes;
            long? total;
            // A true result means a download is in progress. For example, 50 of 200 bytes shows
            // 25%; a null or zero total shows no percentage, and Min caps the value at 100.
            if (model != null && WhisperModelProvider.TryGetProgress(model.Info.Type, _modelDirectory, out bytes, out total))
            {
                DownloadButton.IsEnabled = false;
                DownloadText.Text = DownloadingLabel(total > 0 ? (int?)Math.Min(100, bytes * 100 / total.Value) : null);
            }
            else
            {
                DownloadButton.IsEnabled = true;
                DownloadText.Text = "Download";
            }

            UpdateMemoryWarning(model);
        }

        /// <summary>
        /// Warn (without blocking) when the selected model is likely too big for this PC.
        /// </summary>
        private void UpdateMemoryWarning(ModelItem model)
        {
            // An unsupported model shows its reason instead of the memory check.
            if (model != null && !model.IsSupported)
            {
                MemoryWarningText.Text = model.Info.UnsupportedReason;
                MemoryWarningText.Visibility = Visibility.Visible;
                return;
            }

            var totalMb = SystemMemoryInfo.TotalInstalledMegabytes;
            if (model == null || model.Info.FitsInMemory(totalMb))
            {
                MemoryWarningText.Visibility = Visibility.Collapsed;
                return;
            }

            // Uses binary units: a 3072 MB requirement on a 2048 MB machine reads "about 3 GB"
            // against "2 GB".
            var neededGb = model.Info.ApproxRamMegabytes / 1024.0;
            var haveGb = totalMb / 1024.0;
            MemoryWarningText.Text = string.Format(
                "The {0} model needs about {1:0.#} GB of memory while transcribing, ", model.Id, neededGb)
                + string.Format("but this PC has {0:0.#} GB. Transcription may be very slow or fail — ", haveGb)
                + "the base model is recommended for this computer.";
            MemoryWarningText.Visibility = Visibility.Visible;
        }

        private void SelectLanguage(string code)
        {
            // The auto entry matches only the code "auto"; other entries need the code followed by
            // a space, so "en" cannot match an entry starting with "es".
            foreach (var item in LanguageCombo.Items)
            {
                var s = (string)item;
                if (s == "auto — detect per channel" && code == "auto") { LanguageCombo.SelectedItem = item; return; }
                if (s.StartsWith(code + " ", StringComparison.OrdinalIgnoreCase)) { LanguageCombo.SelectedItem = item; return; }
            }
            // An unknown code is kept as typed text, which SelectedLanguageCode reads back when no
            // item is selected.
            LanguageCombo.Text = code; // free-form fallback
        }

        private string SelectedLanguageCode()
        {
            // The selected item is preferred, then the typed text, then "auto"; empty input or
            // anything starting with "auto" yields "auto".
            var raw = (LanguageCombo.SelectedItem as string ?? LanguageCombo.Text ?? "auto").Trim();
            if (raw.Length == 0 || raw.StartsWith("auto", StringComparison.OrdinalIgnoreCase)) return "auto";
            var dash = raw.IndexOf(" —", StringComparison.Ordinal);
            // "de — German" gives "de" and typed "FR" gives "fr"; dash must be above zero, so text
            // starting with " —" is kept whole.
            return (dash > 0 ? raw.Substring(0, dash) : raw).Trim().ToLowerInvariant();
        }

    

        private async void OnDownloadClick(object sender, RoutedEventArgs e)
        {
            var model = ModelCombo.SelectedItem as ModelItem;
            if (model == null) return;
            // A second click while this model is already downloading is ignored.
            if (WhisperModelProvider.IsDownloading(model.Info.Type, _modelDirectory)) return;

            if (model.IsDownloaded)
            {
                StatusText.Text = model.Id + " is already downloaded.";
                return;
            }

            DownloadButton.IsEnabled = false;
            DownloadErrorText.Visibility = Visibility.Collapsed;
            DownloadText.Text = DownloadingLabel(null);
            StatusText.Text = "Downloading " + model.Id + " (" + model.Size + ") ...";
            try
            {
                // Runs the download off the UI thread; status messages are marshalled back, there
                // is no cancellation, and the origin marks it as user-initiated.
                await Task.Run(() => WhisperModelProvider.EnsureModelAsync(
                    model.Info.Type,
                    _modelDirectory,
                    status => Dispatcher.BeginInvoke(new Action(() => StatusText.Text = status)),
                    CancellationToken.None,
                    DownloadOrigin.UserInitiatedBestEffortOnly));
                StatusText.Text = model.Id + " downloaded.";
            }
            catch (ModelFileException ex)
            {
                DownloadErrorText.Text = ex.Message;
                DownloadErrorText.Visibility = Visibility.Visible;
                StatusText.Text = string.Empty;
            }
            catch (Exception ex)
            {
                DownloadErrorText.Text = "Download failed: " + ex.Message
                    + " Please check your internet connection and try again.";
                DownloadErrorText.Visibility = Visibility.Visible;
                StatusText.Text = string.Empty;
            }
            finally
            {
                // Refreshes in every outcome so the downloaded state and button reflect the result
                // without saving settings, keeping the model selected meanwhile.
                _initializing = true;
                // Keeps the selection; if none is selected, the saved model is used instead.
                RefreshModels((ModelCombo.SelectedItem as ModelItem)?.Id ?? _settings.Model);
                _initializing = false;
            }
        }

        private void OnSettingChanged(object sender, RoutedEventArgs e)
        {
            // Runs before the _initializing check, so the button and warning track the selection
            // even during programmatic refreshes.
            UpdateDownloadButton();
            if (_initializing) return;
            // Only a model change clears an earlier download error.
            if (sender == ModelCombo) DownloadErrorText.Visibility = Visibility.Collapsed;
            var model = ModelCombo.SelectedItem as ModelItem;
            var language = SelectedLanguageCode();
            var snap = SnapCheck.IsOn;
            var autoTranscribe = AutoTranscribeCheck.IsOn;
            var threads = (ThreadsCombo.SelectedItem as ThreadCountItem)?.Value ?? _settings.ThreadCount;
            // A blank name becomes "Me"; the trimmed value is written back into the box so it
            // matches what is saved.
            var myName = string.IsNullOrWhiteSpace(MyNameBox.Text) ? "Me" : MyNameBox.Text.Trim();
            if (MyNameBox.Text != myName) MyNameBox.Text = myName;

            // Compared against the loaded values; a null model selection counts as the saved
            // model.
            var unchanged = (model?.Id ?? _settings.Model) == _settings.Model
                && language == _settings.Language
                && snap == _settings.SnapToSpeech
                && autoTranscribe == _settings.AutoTranscribeNewRecordings
                && threads == _settings.ThreadCount
                && myName == _settings.EffectiveMyName;
            // Nothing is saved unless at least one value differs.
            if (unchanged) return;

            _settings.Model = model?.Id ?? _settings.Model;
            _settings.Language = language;
            _settings.SnapToSpeech = snap;
            _settings.AutoTranscribeNewRecordings = autoTranscribe;
            _settings.ThreadCount = threads;
            _settings.MyName = myName;
            // The in-memory settings are already updated, so later comparisons use these values
            // even if saving fails.
            try
            {
                _settings.Save();
                StatusText.Text = "Settings saved.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Could not save settings: " + ex.Message;
            }
        }
    }
}
