namespace Display.zRoot
{
    /// <summary>
    /// Base of the wrappers whose native object belongs to the display rather than to the wrapper
    /// (such as Viewport); they are marked ownedByDisplay.
    /// </summary>
    public class DisplayOwnedObject : NativeObject
    {
        internal DisplayOwnedObject()
        {
            ownedByDisplay = true;
        }
    }
}
