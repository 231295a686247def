namespace Display.UI
{
    /// <summary>
    /// How a selection window takes entities: Left (dragged left to right) takes those wholly
    /// inside it, Right (dragged right to left) also those it crosses.
    /// </summary>
    public enum WindowMode
    {
        Left = 0,
        Right = 1
    }
}
