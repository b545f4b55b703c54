using System.Runtime.InteropServices;

namespace Recar2.Protection
{
    /// <summary>
    /// Pack = 1 with default ANSI strings gives 8+8+4+4+8 = 32 bytes with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct Header
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string HashAlgorithm; // не более 7 символов.
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string CSP; // не более 7 символов
        public int SymmetricKeyLenghtBits; // длина сессионного ключа
        public int HashLenght; // длина хэша
        public long DataLenght; // длина данных
    }
}
