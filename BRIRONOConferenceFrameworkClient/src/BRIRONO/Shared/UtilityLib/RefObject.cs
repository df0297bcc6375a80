using System;

namespace BRIRONO.Shared.UtilityLib
{
    /// <summary>
    /// Base of the objects that stand for a native one; _p is its handle, IntPtr.Zero when there
    /// is none.
    /// </summary>
    public class RefObject
    {
        public IntPtr _p = IntPtr.Zero;
    }
}
