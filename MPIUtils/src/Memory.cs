/*
 * Returns the address of a caller's variable as an IntPtr, pinning it only while the address is
 * taken.
 */
using System;
namespace MPIUtils {
    public class Memory {
        public static unsafe IntPtr LoadAddress<T>(ref T value) {
            fixed (T* a = &value) {
                return new IntPtr(a);
            }
        }

        /// <summary>
        /// Same pinning as LoadAddress, for a variable passed by out.
        /// </summary>
        public static unsafe IntPtr LoadAddressOfOut<T>(out T value) {
            fixed (T* a = &value) {
                return new IntPtr(a);
            }
        }
    }
}
