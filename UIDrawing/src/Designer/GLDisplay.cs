using System.Windows.Forms;

namespace UIDrawing.Designer;

/// <summary>
/// The WinForms surface the OpenGL renderer draws into (hosted by a WindowsFormsHost in the
/// designer views). Its window handle is handed to Display.RenderWindow; the control paints no
/// background of its own, so the renderer owns every pixel, and it takes keyboard focus and
/// arrow keys so the designer's key handling reaches it.
/// </summary>
public class GLDisplay : UserControl
{
    private const int CS_VREDRAW = 0x1;
    private const int CS_HREDRAW = 0x2;
    private const int CS_OWNDC = 0x20;

    public GLDisplay()
    {
        SetStyle(ControlStyles.Opaque | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable, true);
        SetStyle(ControlStyles.OptimizedDoubleBuffer, false);
        DoubleBuffered = false;
        TabStop = true;
    }

    /// <summary>An OpenGL context needs its own device context that lives as long as the window.</summary>
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.ClassStyle |= CS_VREDRAW | CS_HREDRAW | CS_OWNDC;
            return cp;
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The renderer clears the surface itself; erasing here would flicker.
    }

    protected override bool IsInputKey(Keys keyData)
    {
        switch (keyData & Keys.KeyCode)
        {
            case Keys.Up:
            case Keys.Down:
            case Keys.Left:
            case Keys.Right:
            case Keys.Tab:
                return true;
        }
        return base.IsInputKey(keyData);
    }
}
