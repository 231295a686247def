/*
 * Builds one toggle button per visible preview scene in SceneTabsPanel and keeps the checked
 * button and the view model's SelectedPreviewScene in step in both directions. The page listens to
 * the scene list and to view-model property changes only between Loaded and Unloaded, and runs
 * each notification on the UI thread. Clicks push the selection to the view model, view-model
 * changes push it back to the buttons, and _isSyncingTab stops one direction from echoing into the
 * other.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using UI.VisualLighting.Features.Import.ViewModels;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace UI.VisualLighting.Features.Import.Views.Pages
{
    public sealed partial class ImportPage : Page
    {
        /// <summary>
        /// Maps scene Id to its tab button, so a selection finds its button and a clicked button
        /// finds its scene; emptied and refilled on every rebuild.
        /// </summary>
        private readonly Dictionary<Guid, ToggleButton> _sceneButtons = new Dictionary<Guid, ToggleButton>();
        /// <summary>True while a click or rebuild writes the selection, so the property change does not re-sync the buttons.</summary>
        private bool _isSyncingTab;

        public ImportViewModel ViewModel { get; }

        public ImportPage(ImportViewModel viewModel, IThemeWatcherService themeWatcherService)
        {
            ViewModel = viewModel;
            DataContext = this;
            InitializeComponent();
            themeWatcherService.Watch(this);

            // Subscriptions are taken on Loaded and dropped on Unloaded, so an unloaded page stops
            // reacting to scene changes.
            Loaded += OnPageLoaded;
            Unloaded += OnPageUnloaded;
        }

        // ── Scene tab rebuild ──────────────────────────────────────────────

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            RebuildSceneButtons();
            ViewModel.AvailablePreviewScenes.CollectionChanged += OnScenesCollectionChanged;
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        private void OnPageUnloaded(object sender, RoutedEventArgs e)
        {
            ViewModel.AvailablePreviewScenes.CollectionChanged -= OnScenesCollectionChanged;
            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        private void OnScenesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            EnsureOnDispatcher(RebuildSceneButtons);
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A selection change only re-checks buttons, while a change of the visible list needs
            // a full rebuild; other properties are ignored.
            if (e.PropertyName == nameof(ImportViewModel.SelectedPreviewScene))
                EnsureOnDispatcher(SyncSelectedButton);
            else if (e.PropertyName == nameof(ImportViewModel.VisiblePreviewScenes))
                EnsureOnDispatcher(RebuildSceneButtons);
        }

        // Helper: marshal to dispatcher if called from a non-UI thread
        private void EnsureOnDispatcher(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                // Off the UI thread the action is queued rather than run, so it executes after
                // this handler has returned.
                Dispatcher.BeginInvoke(action);
            }
        }

        /// <summary>
        /// Discards all buttons, creates one per visible scene in list order, then repairs the
        /// selection and checks the matching button.
        /// </summary>
        private void RebuildSceneButtons()
        {
            // Unsubscribe old buttons
            foreach (var btn in _sceneButtons.Values)
                btn.Click -= OnSceneButtonClick;

            SceneTabsPanel.Children.Clear();
            _sceneButtons.Clear();

            foreach (var scene in ViewModel.VisiblePreviewScenes)
            {
                var btn = CreateSceneButton(scene.Name);
                // Because the map is keyed by Id, a repeated Id keeps only the later button here
                // while both stay in the panel.
                _sceneButtons[scene.Id] = btn;
                SceneTabsPanel.Children.Add(btn);
            }

            // Fall back to the first visible scene if the selection is no longer visible
            if (ViewModel.SelectedPreviewScene == null ||
                !ViewModel.VisiblePreviewScenes.Any(s => s.Id == ViewModel.SelectedPreviewScene.Id))
            {
                // With no visible scenes the selection becomes null; writing it inside the scope
                // keeps the resulting notification from syncing mid-rebuild, and the call below
                // syncs instead.
                var first = ViewModel.VisiblePreviewScenes.FirstOrDefault();
                using (SuppressScope.Begin(() => _isSyncingTab, v => _isSyncingTab = v))
                    ViewModel.SelectedPreviewScene = first;
            }

            SyncSelectedButton();
        }

        private ToggleButton CreateSceneButton(string label)
        {
            var btn = new ToggleButton
            {
                Content = label,
                Style = (Style)FindResource("SceneTabButtonStyle")
            };
            btn.Click += OnSceneButtonClick;
            return btn;
        }

        private void SyncSelectedButton()
        {
            // Click and rebuild paths set the checked state themselves while they write the
            // selection.
            if (_isSyncingTab) return;

            var selected = ViewModel.SelectedPreviewScene;
            foreach (var btn in _sceneButtons.Values)
                btn.IsChecked = false;

            // A selection with no button, for example one that is not visible, leaves every button
            // unchecked.
            if (selected != null && _sceneButtons.TryGetValue(selected.Id, out var activeBtn))
                activeBtn.IsChecked = true;
        }

        private void OnSceneButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton clicked) return;

            // Light up only the clicked button — no full rebuild
            foreach (var btn in _sceneButtons.Values)
                btn.IsChecked = false;
            clicked.IsChecked = true;

            // Propagate selection to VM without re-syncing the buttons
            using (SuppressScope.Begin(() => _isSyncingTab, v => _isSyncingTab = v))
            {
                // A button missing from the map yields a default pair with a null Value, leaving
                // the selection unchanged.
                var match = _sceneButtons.FirstOrDefault(kvp => kvp.Value == clicked);
                // The scene is resolved from AvailablePreviewScenes by Id; with no match the
                // selection becomes null.
                if (match.Value != null)
                    ViewModel.SelectedPreviewScene = ViewModel.AvailablePreviewScenes.FirstOrDefault(s => s.Id == match.Key);
            }
        }

        private void OnCalcZonesTabClick(object sender, RoutedEventArgs e) => ViewModel.IsCalcZonesTabActive = true;
        private void OnLuminairesTabClick(object sender, RoutedEventArgs e) => ViewModel.IsCalcZonesTabActive = false;
    }
}
