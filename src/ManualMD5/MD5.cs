/*
 * Computes an MD5 digest by hand and keeps it as lower-case hex. Assigning Value reruns Calculate
 * at once, so FingerPrint always matches the last assignment, and the default constructor digests
 * zero bytes. Calculate pads the input, runs four rounds of 16 steps over each 64-byte block with
 * the sine table the static constructor fills once, and writes the four state words lowest byte
 * first.
 */
using System;
using System.Text;

namespace ManualMD5
{
    /// <summary>
    /// MD5 digest written by hand after RFC 1321. Setting Value computes FingerPrint, the 16-byte
    /// digest as lower-case hex.
    /// </summary>
    public class MD5
    {
        // per-round shift amounts
        private static readonly int[] S = new int[]
        {
            7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
            5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
            4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
            6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
        };

        // T[i] = floor(abs(sin(i + 1)) * 2^32)
        private static readonly uint[] T = new uint[64];

        private byte[] value = new byte[0];
        private string fingerPrint;

        static MD5()
        {
            for (int i = 0; i < 64; i++)
            {
                // The product is non-negative and below 2^32, so truncation gives the floor: for i
                // = 0, sin(1) ≈ 0.84147 gives about 3614090360.
                T[i] = (uint)(long)(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
            }
        }

        public MD5()
        {
            fingerPrint = Calculate(value);
        }

        public byte[] Value
        {
            get { return value; }
            set
            {
                this.value = value ?? new byte[0];
                // The array is kept by reference, not copied: changing its bytes afterwards leaves
                // FingerPrint stale until Value is set again.
                fingerPrint = Calculate(this.value);
            }
        }

        public string FingerPrint
        {
            get { return fingerPrint; }
        }

        private static string Calculate(byte[] data)
        {
            // padding: one bit, zeros up to 56 mod 64, then the bit length as 64-bit little endian
            int paddedLength = ((data.Length + 8) / 64 + 1) * 64;
            // Leaves room for the 0x80 byte and the 8-byte length: 55 bytes give 64 (0x80 at 55,
            // length at 56..63), while 56 bytes give 128 because 56 + 9 no longer fits one block;
            // bytes not set below stay zero.
            byte[] message = new byte[paddedLength];
            Array.Copy(data, message, data.Length);
            message[data.Length] = 0x80;
            ulong bitLength = (ulong)data.Length * 8;
            for (int i = 0; i < 8; i++)
            {
                message[paddedLength - 8 + i] = (byte)(bitLength >> (8 * i));
            }

            uint a0 = (uint)MD5InitializerConstant.A;
            uint b0 = (uint)MD5InitializerConstant.B;
            uint c0 = (uint)MD5InitializerConstant.C;
            uint d0 = (uint)MD5InitializerConstant.D;
            uint[] X = new uint[16];

            for (int block = 0; block < paddedLength; block += 64)
            {
                for (int j = 0; j < 16; j++)
                {
                    X[j] = (uint)(message[block + j * 4] | message[block + j * 4 + 1] << 8 | message[block + j * 4 + 2] << 16 | message[block + j * 4 + 3] << 24);
                }

                uint A = a0, B = b0, C = c0, D = d0;
                for (int i = 0; i < 64; i++)
                {
                    uint F;
                    int k;
                    // Each round of 16 steps has its own function and word order: step 17 reads
                    // X[6], step 33 reads X[8], step 50 reads X[14].
                    if (i < 16) { F = (B & C) | (~B & D); k = i; }
                    else if (i < 32) { F = (B & D) | (C & ~D); k = (5 * i + 1) % 16; }
                    else if (i < 48) { F = B ^ C ^ D; k = (3 * i + 5) % 16; }
                    else { F = C ^ (B | ~D); k = (7 * i) % 16; }

                    // Additions wrap modulo 2^32 in C#'s default unchecked context, and the
                    // algorithm depends on that wrap.
                    uint sum = A + F + T[i] + X[k];
                    A = D;
                    D = C;
                    C = B;
                    B = B + ((sum << S[i]) | (sum >> (32 - S[i])));
                }
                a0 += A;
                b0 += B;
                c0 += C;
                d0 += D;
            }

            StringBuilder hex = new StringBuilder(32);
            foreach (uint word in new uint[] { a0, b0, c0, d0 })
            {
                for (int i = 0; i < 4; i++)
                {
                    hex.Append(((byte)(word >> (8 * i))).ToString("x2"));
                }
            }
            return hex.ToString();
        }
    }
}
