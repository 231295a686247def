/*
 * Prism pub/sub event carrying a map from Guid keys to System.Drawing colors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Prism.Events;

namespace UICore.Events
{
    public class RequestReflectanceEvent : PubSubEvent<ColorData>
    {
    }
    public class ColorData
    {
        /// <summary>
        /// Settable only in an object initializer.
        /// </summary>
        public Dictionary<Guid, Color> Colors { get; init; }
    }
}
