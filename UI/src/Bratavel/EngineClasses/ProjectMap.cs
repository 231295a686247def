/*
 * Holds a project's material map and hands out increasing ids from a counter kept per instance.
 */
using System.Windows;

namespace Bratavel.EngineClasses
{
    internal class ProjectMap
    {
        public MaterialMap MaterialMap = new MaterialMap();
        private long _internalIDCounter = 0;
        /// <summary>
        /// Every read advances the counter before returning it, so the first id is 1, then 2, 3.
        /// </summary>
        public long NextID => ++_internalIDCounter;

        public ProjectMap(MaterialMap materialMap)
        {
            MaterialMap = materialMap;
        }
    }
}
