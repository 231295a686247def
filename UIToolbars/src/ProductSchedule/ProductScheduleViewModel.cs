/*
 * Shows the luminaire schedule as a flat, bindable row list. SetupTable runs on each navigation:
 * it turns ProductSchedule's definition-to-quantity map into product rows and re-inserts the
 * sub-product rows of products that were expanded before. lastSelected, set through SelectRow,
 * decides whether the symbol and photometry actions are enabled. Edits and quick fixes write to
 * the project through a committed EntityChange or a ProductSchedule call, and removals then
 * rebuild the table. Escape and Close navigate "Main" back to the designer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using DomainData.Entity.Audit;
using DomainData.Entity.Products;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Project;
using DomainData.Schedule;
using DomainLogic.Services;
using PDFDrawing.Tables;
using PdfSharp.Pdf;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using UICore;
using UICore.Events;

namespace UIToolbars.ProductSchedule
{
    using ProductData = DomainData.Schedule.ProductData;
    using ProductSchedule = DomainLogic.Services.ProductSchedule;

    /// <summary>
    /// The luminaire schedule: one row per product definition with its placed quantity, sub-product
    /// and alternate-photometry rows under an expanded product, editable label, description, LLF,
    /// watts and symbol colour, column choice, quick fixes, CSV and PDF export.
    /// </summary>
    internal class ProductScheduleViewModel : BindableNaviableBase
    {
        /// <summary>A column the user can show or hide; required columns stay shown.</summary>
        public class ProductScheduleColumnVisibilityItem : BindableBase
        {
            /// <summary>
            /// Every column starts shown.
            /// </summary>
            private bool isVisible = true;

            public ProductScheduleColumnVisibilityItem(string key, bool isRequired = false)
            {
                Key = key;
                IsRequired = isRequired;
            }

            public string Key { get; }
            public bool IsRequired { get; }
            /// <summary>
            /// SetProperty raises PropertyChanged only on an actual change; the rule that required
            /// columns stay shown is enforced by SetColumnVisibility, not by this setter.
            /// </summary>
            public bool IsVisible { get => isVisible; set => SetProperty(ref isVisible, value); }
        }

        private readonly IProjectData data;
        private readonly IEventAggregator eventAggregator;
        private readonly List<HotKey> hotKeys;
        /// <summary>
        /// The row last passed to SelectRow, or null after a rebuild; SymbolCommand and
        /// CanOpenPhotometryActions depend on it, so each assignment is followed by refreshing
        /// both.
        /// </summary>
        private IScheduleRow? lastSelected;

        public ProductScheduleViewModel(IRegionManager regionManager, IProjectData data, IEventAggregator eventAggregator, UserAppSettings settings)
            : base(regionManager)
        {
            this.data = data;
            this.eventAggregator = eventAggregator;
            hotKeys = settings.HotKeys;
            // Twelve columns, of which only "label" is required and so cannot be hidden.
            foreach (var key in new[] { "label", "symbol", "symbolColor", "photometry", "image", "catalog", "description", "distribution", "manufacturer", "llf", "watts", "quantity" })
                ColumnVisibilityItems.Add(new ProductScheduleColumnVisibilityItem(key, key == "label"));
            CloseCommand = new DelegateCommand(() => regionManager.RequestNavigate("Main", Views.DesignerView));
            SymbolCommand = new DelegateCommand(EditSymbol, () => lastSelected != null);
        }

        public ObservableCollection<IScheduleRow> TableData { get; } = new();
        public ObservableCollection<ProductScheduleColumnVisibilityItem> ColumnVisibilityItems { get; } = new();
        /// <summary>
        /// Used by the remove quick fixes; when it is empty, they fall back to the selected product
        /// row.
        /// </summary>
        public List<ProductData> SelectedItems { get; set; } = new();
        public DelegateCommand CloseCommand { get; }
        public DelegateCommand SymbolCommand { get; }

        /// <summary>The photometry actions need a selected row.</summary>
        public bool CanOpenPhotometryActions => lastSelected != null;

        public event Action<ProductData>? ScrollIntoViewRequested;
        public event Action? TableDataLoaded;
        public event Action? ColumnVisibilityChanged;

        public override void OnNavigatedTo(NavigationContext navigationContext) => SetupTable();

        /// <summary>
        /// A key with no matching item counts as visible.
        /// </summary>
        public bool IsColumnVisible(string key) => ColumnVisibilityItems.FirstOrDefault(c => c.Key == key)?.IsVisible ?? true;

        public void SetColumnVisibility(string key, bool visible)
        {
            var item = ColumnVisibilityItems.FirstOrDefault(c => c.Key == key);
            // Unknown keys, required columns and settings that would not change anything return
            // early, so ColumnVisibilityChanged fires only on a real change.
            if (item == null || item.IsRequired || item.IsVisible == visible) return;
            item.IsVisible = visible;
            ColumnVisibilityChanged?.Invoke();
        }

        /// <summary>Rebuilds the rows; products stay expanded across a rebuild.</summary>
        internal void SetupTable()
        {
            // The expanded product Ids are taken before Clear, because the rebuilt rows are new
            // objects; matching by Id lets expansion survive the rebuild.
            var expanded = TableData.OfType<ProductData>().Where(p => p.IsExpanded).Select(p => p.Id).ToHashSet();
            TableData.Clear();
            int index = 0;
            foreach (var row in BuildRows(data))
            {
                // Only product rows are numbered. For example, with A expanded over two
                // sub-products and then B, A gets index 0 and B index 1, while B sits at position
                // 3 in TableData.
                row.RowIndex = index++;
                TableData.Add(row);
                // Expanding right after Add finds the row at the end of TableData, so its
                // sub-product rows land directly below it, before the next product is added.
                if (expanded.Contains(row.Id)) ToggleExpansion(row);
            }
            // The old row objects are gone, so the selection is cleared and the dependent command
            // and property are refreshed.
            lastSelected = null;
            SymbolCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(CanOpenPhotometryActions));
            TableDataLoaded?.Invoke();
        }

        /// <summary>One row per product definition with the number of its placed inserts, ordered by label.</summary>
        internal static List<ProductData> BuildRows(IProjectData data)
        {
            // Each schedule entry pairs a product definition (Key) with its placed quantity
            // (Value).
            var schedule = new ProductSchedule(data).GetSchedule();
            return schedule.Select(entry =>
            {
                var def = entry.Key;
                // Only the first IES property is used. Without one, IesFile is empty and
                // IesPropertyId is Guid.Empty, which ReplacePhotometryForRow sends as no target
                // photometry.
                var ies = def.GetProperties<IesPhotometricData>().FirstOrDefault();
                var row = new ProductData
                {
                    Id = def.Id,
                    Label = def.Label,
                    Catalog = def.Catalog,
                    Description = def.Description,
                    Manufacturer = def.Manufacturer,
                    LightLossFactor = def.LightLossFactor,
                    Wattage = (float)def.Wattage,
                    Quantity = entry.Value,
                    IesFile = ies?.IesFile?.SourcePath ?? string.Empty,
                    IesPropertyId = ies?.Id ?? Guid.Empty,
                    CandelaData = ies?.CandelaData,
                    Symbol = def.Symbol,
                    LuminaireColor = def.LuminaireColor ?? System.Drawing.Color.Transparent,
                };
                var subProducts = def.GetProperties<SubProduct>();
                row.SubProducts = subProducts.Select(s => new SubProductData(row)
                {
                    Id = s.Id,
                    Name = s.Name,
                    Catalog = s.Catalog,
                    Manufacturer = s.Manufacturer,
                    Description = s.Description,
                }).ToList();
                // Sub-product rows carry their parent row, which ApplyEdit,
                // ReplacePhotometryForRow and EditSymbol use to reach the definition.
                row.HasChildren = row.SubProducts.Count > 0;
                return row;
            }).OrderBy(r => r.Label, new Services.LabelComparer()).ToList();
        }

        /// <summary>Shows or hides a product's sub-product rows right under it.</summary>
        public void ToggleExpansion(ProductData product)
        {
            // A product without sub-products never changes its IsExpanded state.
            if (product.SubProducts == null || product.SubProducts.Count == 0) return;
            product.IsExpanded = !product.IsExpanded;
            var at = TableData.IndexOf(product);
            // IsExpanded has already flipped here, so a product not in TableData still records the
            // new state without any rows moving.
            if (at < 0) return;
            if (product.IsExpanded)
            {
                // Inserting at at + 1 + i keeps the order: a product at position 4 with
                // sub-products s0 and s1 puts them at 5 and 6.
                foreach (var (sub, i) in product.SubProducts.Select((s, i) => (s, i)))
                    TableData.Insert(at + 1 + i, sub);
            }
            else
            {
                foreach (var sub in product.SubProducts)
                    TableData.Remove(sub);
            }
        }

        public void SelectRow(IScheduleRow row)
        {
            lastSelected = row;
            SymbolCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(CanOpenPhotometryActions));
        }

        /// <summary>Writes an edited row back to its product definition (or sub-product) as one tracked change.</summary>
        public void ApplyEdit(IScheduleRow row)
        {
            var change = new EntityChange { Label = "Edit Luminaire Schedule" };
            // For a product row, label, description and LLF are written and the change committed
            // on each call, whether or not the values differ.
            if (row is ProductData product && data.GetEntity<BaseProductDefinition>(product.Id) is { } def)
            {
                def.Label = product.Label;
                def.Description = product.Description;
                def.LightLossFactor = product.LightLossFactor;
                // Transparent stands for "no colour", matching BuildRows, which shows a missing
                // colour as Transparent; it is never written back.
                if (product.LuminaireColor != System.Drawing.Color.Transparent)
                    def.LuminaireColor = product.LuminaireColor;
                change.TrackChanged(new[] { def });
            }
            else if (row is SubProductData subRow && data.GetEntity<BaseProductDefinition>(subRow.Parent.Id) is { } parent
                     && parent.GetProperties<SubProduct>().FirstOrDefault(s => s.Id == subRow.Id) is { } sub)
            {
                sub.Name = subRow.Name;
                change.TrackChanged(new[] { parent });
            }
            else return;
            data.CommitChange(change);
        }

        /// <summary>Carries out a quick fix offered on the selected row.</summary>
        public void ApplyFix(QuickFix fix)
        {
            switch (fix.Action)
            {
                case QuickFix.ActionTypes.EditSymbol:
                    EditSymbol();
                    break;
                case QuickFix.ActionTypes.AddPhotometry:
                case QuickFix.ActionTypes.ReplaceProducts:
                    // Both fixes open the product search for the selected row's photometry.
                    if (lastSelected != null) ReplacePhotometryForRow(lastSelected);
                    break;
                case QuickFix.ActionTypes.Remove:
                case QuickFix.ActionTypes.RemoveProducts:
                    var ids = SelectedItems.Select(p => p.Id).ToArray();
                    // With nothing multi-selected, only a selected product row is removed; a
                    // selected sub-product row alone removes nothing.
                    if (ids.Length == 0 && lastSelected is ProductData one) ids = new[] { one.Id };
                    if (ids.Length > 0)
                    {
                        new ProductSchedule(data).RemoveProducts(ids);
                        // The table is rebuilt so the removed products disappear and the selection
                        // is cleared.
                        SetupTable();
                    }
                    break;
                case QuickFix.ActionTypes.ShowMaterials:
                    regionManager.RequestNavigate("Main", Views.MaterialScheduleView);
                    break;
            }
        }

        /// <summary>Removes an alternate photometry from the selected product.</summary>
        public void RemoveAlternateRow(PhotometryData alternate)
        {
            // Requires a product row to be selected; a selected sub-product row does nothing.
            if (lastSelected is not ProductData product) return;
            new ProductSchedule(data).RemoveAlternate(product.Id, alternate.Id);
            SetupTable();
        }

        /// <summary>Opens the product search to replace this row's photometry.</summary>
        public void ReplacePhotometryForRow(IScheduleRow row)
        {
            // A sub-product row acts on its parent product but keeps its own photometry id and the
            // sub-product flag.
            var product = row as ProductData ?? (row as SubProductData)?.Parent;
            if (product == null) return;
            eventAggregator.GetEvent<OpenProductSearchEvent>().Publish(new ProductSearchAction
            {
                Action = ProductSearchAction.ProductAction.PhotometryChange,
                TargetProduct = product.Id,
                TargetPhotometryId = row.IesPropertyId == Guid.Empty ? null : row.IesPropertyId,
                TargetIsSubProduct = row is SubProductData,
            });
        }

        /// <summary>Opens the selected product in the symbol designer.</summary>
        private void EditSymbol()
        {
            var product = lastSelected as ProductData ?? (lastSelected as SubProductData)?.Parent;
            if (product == null) return;
            // The symbol designer (UIDrawing.MainModule) builds the symbol's scene only while active.
            regionManager.RequestNavigate("Main", Views.SymbolDesignerView);
            // The event is published after the navigation request, once the symbol designer is the
            // active view.
            eventAggregator.GetEvent<ProductSymbolEditEvent>().Publish(product.Id);
        }

        internal void WriteTableToCSV(string filePath)
        {
            filePath = Path.ChangeExtension(filePath, ".csv");
            // Only product rows are exported, so sub-product rows are left out whether or not they
            // are expanded.
            var table = ScheduleDataTable.LuminaireDataToTable(TableData.OfType<ProductData>().ToList(), "F2");
            CsvWriter.DataTableToCSV(table, filePath);
        }

        internal void WriteTableToPDF(string filePath)
        {
            filePath = Path.ChangeExtension(filePath, ".pdf");
            var table = ScheduleDataTable.LuminaireDataToTable(TableData.OfType<ProductData>().ToList(), "F2");
            using PdfDocument document = new PdfTableExporter().Export(table, new PdfTableSettings { Title = "Luminaire Schedule" });
            // The using declaration disposes the document after Save.
            document.Save(filePath);
        }

        /// <summary>Escape closes the schedule; true when the key was handled.</summary>
        internal bool PreviewKeyDown(string keyValue, bool shiftPressed, bool ctrlPressed, bool altPressed)
        {
            // The first hotkey whose key and all three modifier flags match exactly is used.
            var hotKey = hotKeys.FirstOrDefault(h => h.Key == keyValue && h.ShiftPressed == shiftPressed
                && h.CtrlPressed == ctrlPressed && h.AltPressed == altPressed);
            // Keys with no hotkey, or bound to another command, return false so the caller can
            // handle them.
            if (hotKey?.CommandName != "EscapeCommand") return false;
            // Escape counts as handled even if the close cannot run.
            if (CloseCommand.CanExecute()) CloseCommand.Execute();
            return true;
        }
    }
}
