// Stand-in for the DeepCopy library (DeepCopy.DeepCopier), which is not served:
// hands the deep copy on to the served DeepCloner package.
using Force.DeepCloner;

namespace DeepCopy
{
    public static class DeepCopier
    {
        public static T Copy<T>(T original)
        {
            return original.DeepClone();
        }
    }
}
