/*
 * Holds two lists of display entities, Model and Screen, as returned by
 * DisplayEntityTracking.GetPreviewEntities.
 */
using Display.Entities;
using System.Collections.Generic;

namespace UIDrawing.Controllers
{
    internal class DisplayList
    {
        internal List<Entity> Model { get; set; } = [];
        internal List<Entity> Screen { get; set; } = [];

        public DisplayList() { }
        public DisplayList(List<Entity> model, List<Entity> screen)
        {
            Model = model;
            Screen = screen;
        }
    }
}
