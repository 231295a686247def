namespace UIDrawing.Controllers;

/// <summary>
/// The mouse and key input a display controller (camera or picking) takes from the display target.
/// </summary>
internal interface IMouseLogic
{
    void MouseClick(object sender, System.Windows.Forms.MouseEventArgs e);
    void MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e);
    void MouseDown(object sender, System.Windows.Forms.MouseEventArgs e);
    void MouseMove(object sender, System.Windows.Forms.MouseEventArgs e);
    void MouseUp(object sender, System.Windows.Forms.MouseEventArgs e);
    void MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e);
    void KeyDown(object sender, System.Windows.Forms.KeyEventArgs e);
    void KeyUp(object sender, System.Windows.Forms.KeyEventArgs e);
}
