/*
 * Enums for placing and scaling video views; every member starts at 1, so an enum field left at
 * its default of 0 matches no named value.
 */
namespace VALMEBEX.IceLink {
    /// <summary>
    /// Values run row by row over a 3×3 grid: row = (value − 1) / 3 and column = (value − 1) % 3,
    /// so Center = 5 gives row 1, column 1.
    /// </summary>
    public enum LayoutAlignment {
        TopLeft = 1,
        Top = 2,
        TopRight = 3,
        Left = 4,
        Center = 5,
        Right = 6,
        BottomLeft = 7,
        Bottom = 8,
        BottomRight = 9,
    }
    public enum LayoutDirection {
        Horizontal = 1,
        Vertical = 2,
    }
    public enum LayoutMode {
        FloatLocal = 1,
        FloatRemote = 2,
        Block = 3,
        Inline = 4,
        InlineOverflow = 5,
    }
    public enum LayoutOrigin {
        TopLeft = 1,
        TopRight = 2,
        BottomRight = 3,
        BottomLeft = 4,
    }
    public enum LayoutScale {
        Contain = 1,
        Cover = 2,
        Stretch = 3,
    }
}
