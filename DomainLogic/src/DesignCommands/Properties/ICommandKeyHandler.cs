namespace DomainLogic.DesignCommands.Properties
{
    /// <summary>
    /// Implemented by command properties that need to react to key presses while their step is active.
    /// </summary>
    public interface ICommandKeyHandler
    {
        /// <summary>
        /// Called when a key is pressed and this properties object is the current StepHandler.
        /// Handle SPACE, ENTER, ESC here. Return true to consume the key.
        /// </summary>
        bool HandleKeyPress(string key, bool shiftPressed, bool ctrlPressed, bool altPressed);
    }
}
