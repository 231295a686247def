using DeepCopy;
using System;

namespace System
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Creates a copy of the object.
        /// </summary>
        /// <typeparam name="T">Object type.</typeparam>
        /// <param name="original">the object that has to be copied.</param>
        /// <returns>The copy of the object.</returns>
        public static T Copy<T>(this T original)
        {                   
            // The copy comes from the DeepCopy library, so nested objects are duplicated as well,
            // not shared with the original.
            return DeepCopier.Copy(original);
        }
    }
}
