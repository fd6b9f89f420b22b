/*
 * Computes 64-bit hashes through a native Hash function that must be loadable from hash64.dll.
 */
using System.Runtime;
using System.Runtime.InteropServices;

namespace DieselModel.Utils
{
    public class Hash64
    {
         [DllImport("hash64.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong Hash(byte[] k, ulong length, ulong level);

        /// <summary>
        /// Hashes the UTF-8 bytes and passes their byte count.
        /// </summary>
        public static ulong HashString(string input, ulong level = 0)
        {
            return Hash(System.Text.Encoding.UTF8.GetBytes(input), (ulong)System.Text.Encoding.UTF8.GetByteCount(input), level);
        }
    }
}
