/*
 * Provides single-bit masks and helpers that set bits in a byte, and that convert between a byte
 * and eight booleans. Index 0 is the least significant bit.
 */
namespace NortaRio.Contracts.Utils
{
    public static class Bits
    {
        /// <summary>
        /// These are mutable static fields, not constants. BIT1 is the lowest bit (1) and BIT8 the
        /// highest (128).
        /// </summary>
        public static byte BIT1 = 0b00000001;
        public static byte BIT2 = 0b00000010;
        public static byte BIT3 = 0b00000100;
        public static byte BIT4 = 0b00001000;
        public static byte BIT5 = 0b00010000;
        public static byte BIT6 = 0b00100000;
        public static byte BIT7 = 0b01000000;
        public static byte BIT8 = 0b10000000;
       
        /// <summary>
        /// Sets a given bit
        /// </summary>
        public static byte SetBit(this ref byte data, byte bit)
        {
            // The byte is changed in place through ref and also returned. Bits already set stay
            // set, since only OR is applied.
            data = (byte) (data | bit);
            return data;
        }
        /// <summary>
        /// Sets bits if data meets the requirements of bool
        /// </summary>
        public static byte SetBitIf(this ref byte data, bool check, byte bit)
        {
            if (check)
            {
                data = (byte)(data | bit);
            }
            return data;
        }
        /// <summary>
        /// Assembles an array of bits into a byte
        /// </summary>
        public static byte Assemble(params bool[] arr)
        {
            if (arr.Length != 8)
            {
                throw new System.ArgumentException("Array length must be exactly 8");
            }
            byte data = 0;
            for (int i = 0; i < 8; i++)
            {
                // arr[0] maps to the lowest bit. For true, false, true followed by five false
                // values, the result is 1 + 4 = 5.
                if (arr[i]) SetBit(ref data, (byte)(1 << i));
            }
            return data;
        }
        public static bool[] Dissassemble(byte data)
        {
            bool[] bits = new bool[8];
            for (int i = 0; i < 8; i++)
            {
                // Reverses Assemble: 5 gives true, false, true and then five false values, so
                // Assemble(Dissassemble(b)) returns b.
                bits[i] = (data & (1 << i)) != 0;
            }
            return bits;
        }
    }
}
