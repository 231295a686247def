/*
 * Exports a CSV with one row per block definition and one per product definition in the project:
 * id, label, symbol entity count, placement count and bounding-box size. Start asks the host for
 * an output path. When the host calls FileSelected, Execute reads the four entity collections and
 * builds BlockInfo records. GridDataToTable turns those records into a table of text columns,
 * CsvWriter writes it, and the command ends with a success result.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Project;
using System.Data;

namespace DomainLogic.DesignCommands {
    internal class GetBlockInfo : BaseDesignCmd {
        public GetBlockInfo(IProjectData project, Guid drawingId) : base(project, drawingId) {
            Name = "getblockinfo";
            DisplayName = "Get Block Info";
            Description = "Get information about blocks in the drawing";
            Summary = "Get Block Info exports a summary of all product block types used in the current drawing to a CSV file. A save file dialog prompts for the output location.\n\nThe export includes each block name, how many instances are placed in the drawing, and the bounding box dimensions for each block type. Use this command to audit drawing content, verify that the correct product types are present in the expected quantities, or prepare bill-of-materials data.";
            InputMode = InputMode.OutputFile;
            // The shortcut needs Ctrl, Shift and Alt all held with P.
            HotKeys = new List<Services.HotKey> { new Services.HotKey { CommandName = Name, Key = "p", CtrlPressed = true, ShiftPressed = true, AltPressed = true } };
        }
        public override void Start() {
            // No work happens here; the export runs only once the host answers the file request
            // through FileSelected.
            OnRequestFileInput();
        }
        /// <summary>
        /// Execute runs synchronously and the returned task is always true; productFiles is not
        /// used.
        /// </summary>
        public override Task<bool> FileSelected(string filePath, Services.ProductFiles productFiles = null) {
            Execute(filePath);
            return Task.FromResult(true);
        }
        private void Execute(string filePath) {
            var products = project.GetEntityType<BaseProductDefinition>();
            var blocks = project.GetEntityType<BlockDefinition>();
            // Both insert collections are scanned once per definition, so the cost grows with
            // definitions times inserts.
            var blockInserts = project.GetEntityType<BlockInsert>();
            var productInserts = project.GetEntityType<ProductInsert>();
            var list = new List<BlockInfo>();
            foreach (var def in blocks) {
                // A block's placements add plain BlockInserts and ProductInserts that name it by
                // BlockDefinitionId, so 3 block inserts and 2 product inserts give 5.
                list.Add(new BlockInfo {
                    Id = def.Id,
                    Name = def.Name,
                    EntitiesCount = def.Symbol.Count,
                    BoundingBox = def.BoundingBox(),
                    InsertCount = blockInserts.Count(x => x.BlockDefinitionId == def.Id) + productInserts.Count(x => x.BlockDefinitionId == def.Id)
                });
            }
            // Products are appended after all blocks, take their label, entity count and box from
            // the wrapped Symbol, and count only ProductInserts matched by ProductDefinitionId.
            foreach (var def in products) {
                list.Add(new BlockInfo {
                    Id = def.Id,
                    Name = def.Label,
                    EntitiesCount = def.Symbol.Symbol.Count,
                    BoundingBox = def.Symbol.BoundingBox(),
                    InsertCount = productInserts.Count(x => x.ProductDefinitionId == def.Id)
                });
            }
            var result = GridDataToTable(list);
            Services.CsvWriter.DataTableToCSV(result, filePath);
            OnEnded(new DesignerCommandResult { Status = "CSV created", Success = true });
        }
        /// <summary>
        /// Every column is declared as string, so the integer counts assigned below are stored as
        /// text in the CSV.
        /// </summary>
        static DataTable GridDataToTable(ICollection<BlockInfo> rows) {
            var result = new DataTable();
            result.Columns.Add("Id", typeof(string));
            result.Columns.Add("Label", typeof(string));
            result.Columns.Add("Complexity", typeof(string));
            result.Columns.Add("Insert Count", typeof(string));
            result.Columns.Add("Size", typeof(string));
            foreach (var entity in rows) {
                var row = result.NewRow();
                row["Id"] = entity.Id.ToString();
                row["Label"] = entity.Name;
                // Complexity holds the symbol's entity count.
                row["Complexity"] = entity.EntitiesCount;
                row["Insert Count"] = entity.InsertCount;
                row["Size"] = entity.Size;
                result.Rows.Add(row);
            }
            return result;
        }
        class BlockInfo {
            /// <summary>
            /// These defaults apply only when a value is never assigned; Execute sets both Id and
            /// Name for every record.
            /// </summary>
            public Guid Id { get; set; } = Guid.NewGuid();
            public string Name { get; set; } = "[unknown]";
            public int InsertCount { get; set; }
            public BoundingBox BoundingBox { get; set; }
            /// <summary>
            /// A missing or invalid box gives an empty cell. Otherwise the value is width, length
            /// and height, each with two decimals in the current culture, so 2, 3.456 and 0.5 give
            /// "2.00, 3.46, 0.50".
            /// </summary>
            public string Size {
                get {
                    if (BoundingBox == null || !BoundingBox.IsValid) {
                        return "";
                    }
                    return $"{BoundingBox.Width.ToString("N2")}, {BoundingBox.Length.ToString("N2")}, {BoundingBox.Height.ToString("N2")}";
                }
            }
            public int EntitiesCount { get; set; }
        }
    }
}
