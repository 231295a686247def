namespace Turbolift.EngineClasses
{
  internal class ProjectMap
  {
    /// <summary>
    /// Each read pre-increments the counter, so the first value is 1 and every read uses up an ID.
    /// </summary>
    public long NextID { get { return ++_internalIDCounter; } }
    private long _internalIDCounter = 0;

    public MaterialMap MaterialMap = new MaterialMap();

    public ProjectMap(MaterialMap materialMap)
    {
      // Replaces the default MaterialMap from the field initializer.
      MaterialMap = materialMap;
    }
  }
}
