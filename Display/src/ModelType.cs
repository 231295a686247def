namespace Display
{
    /// <summary>Which of the scene's models an entity goes to.</summary>
    public enum ModelType
    {
        MAIN = 0,
        WORKING = 1,
        AUXILIARY = 2
    }
}
