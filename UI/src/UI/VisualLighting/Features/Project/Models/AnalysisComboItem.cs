/*
 * Builds the rows of the calculation-results combo: each static factory fixes the row's kind, and
 * only level and room rows carry a node.
 */
namespace UI.VisualLighting.Features.Project.Models
{
    /// <summary>
    /// One row of the calculation-results combo; a level row carries its level node, a room row its room node.
    /// </summary>
    public sealed partial class AnalysisComboItem
    {
        /// <summary>
        /// Private, so rows come only from these factories or the label constructor, which maps On
        /// to ShowAll and Off to HideAll; the unset node stays null.
        /// </summary>
        private AnalysisComboItem(AnalysisComboItemKind kind, ComposerLevelNode levelNode = null, ComposerRoomNode room = null)
        {
            Kind = kind;
            LevelNode = levelNode;
            Room = room;
        }

        public AnalysisComboItemKind Kind { get; }
        public ComposerLevelNode LevelNode { get; }
        public ComposerRoomNode Room { get; }

        public static AnalysisComboItem MakeShowAll() => new(AnalysisComboItemKind.ShowAll);
        public static AnalysisComboItem MakeHideAll() => new(AnalysisComboItemKind.HideAll);
        public static AnalysisComboItem MakeSeparator() => new(AnalysisComboItemKind.Separator);
        public static AnalysisComboItem MakeLevel(ComposerLevelNode level) => new(AnalysisComboItemKind.Level, levelNode: level);
        public static AnalysisComboItem MakeRoom(ComposerRoomNode room) => new(AnalysisComboItemKind.Room, room: room);
    }
}
