/*
 * Keeps an unsigned integer of any size as 32-bit limbs, least significant first, and uses it as a
 * stack of digits in a chosen base. pushBit multiplies by the base and adds a digit, and popBit
 * divides by the base and returns the remainder, so digits come back out in the reverse of the
 * order they went in. BitSplit_Old in Utilities.cs relies on this to regroup bytes into n-bit
 * values. Negative adds and multiplies throw NotImplementedException.
 */
using System;
using System.Collections.Generic;

namespace ZenlaVo.Lib
{
    public static partial class Utilities
    {
        public class BigNumber
        {
            /// <summary>
            /// Starts at zero, and limbs are never trimmed, so Count can be larger than the value
            /// needs.
            /// </summary>
            List<UInt32> buf = new List<UInt32> { 0 };

            public void AddSelf(Int32 value)
            {
                if (value == 0)
                    return;

                if (value > 0)
                {
                    int i = 0;
                    int carry = 0;
                    do
                    {
                        if (i >= buf.Count)
                            buf.Add(0);

                        // uint plus int is promoted to Int64, so the sum cannot wrap, and the
                        // carry out is at most 1.
                        Int64 s = buf[i] + (i == 0 ? value : 0) + carry;

                        buf[i] = (UInt32)(s & UInt32.MaxValue);

                        carry = (int)(s >> 32);
                        i++;
                    }
                    while (carry != 0);
                    return;

                }

                throw new NotImplementedException();
            }

            public void MultiplySelf(Int32 value)
            {
                if (value == 0)
                {
                    buf = new List<UInt32> { 0 };
                    return;
                }

                if (value > 0)
                {
                    int i = 0;
                    int carry = 0;
                    do
                    {
                        if (i >= buf.Count)
                            buf.Add(0);

                        // uint times int is computed as Int64, so the product plus carry fits. The
                        // high half, which is below value, becomes the next carry, so at most one
                        // limb is added.
                        Int64 s = buf[i] * value + carry;

                        buf[i] = (UInt32)(s & UInt32.MaxValue);

                        carry = (int)(s >> 32);
                        i++;
                    }
                    while (carry != 0 || i < buf.Count);
                    return;
                }

                throw new NotImplementedException();
            }

            public int DivideSelfAndMod(Int32 value)
            {
                UInt32 carry = 0;
                for (int i = buf.Count - 1; i >= 0; i--)
                {
                    // The carried remainder is below value, so each quotient fits in a limb. A
                    // zero divisor throws DivideByZeroException.
                    Int64 s = buf[i] + ((Int64)carry << 32);
                    buf[i] = (UInt32)(s / value);
                    carry = (UInt32)(s % value);
                }
                return (int)carry;
            }

            public void pushBit(Int32 value, Int32 systemBase)
            {
                if (value >= systemBase)
                    throw new Exception("Wrong value!");

                MultiplySelf(systemBase);
                AddSelf(value);
            }

            public int popBit(Int32 systemBase)
            {
                return DivideSelfAndMod(systemBase);
            }
        }
    }
}
