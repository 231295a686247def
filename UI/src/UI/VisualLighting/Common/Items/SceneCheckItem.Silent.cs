namespace UI.VisualLighting.Common.Items
{
    public sealed partial class SceneCheckItem
    {
        private bool _silent;

        /// <summary>
        /// Sets the check without calling the owner's callback (the list shows the change; the
        /// owner, who made it, is not told of it).
        /// </summary>
        public void SetSelectedSilently(bool isSelected)
        {
            _silent = true;
            try
            {
                IsSelected = isSelected;
            }
            finally
            {
                _silent = false;
            }
        }
    }
}
