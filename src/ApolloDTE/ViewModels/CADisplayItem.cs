/*
 * Flattens a CAPKItem and its slot into properties for the CA key list, with the slot kept as a
 * byte that Remove matches against CurrentKeys.
 */
using TelsaLio;
using static TelsaLio.CAPK;
using System;

namespace ApolloDTE.ViewModels
{
    public class CADisplayItem
    {
        public byte caSlot { get; set; }
        public String caRID { get; set; }
        public String caIndex { get; set; }
        public String caExp { get; set; }
        public String caModulus { get; set; }
        public String caCheckSum { get; set; }

        public CADisplayItem(int slot, CAPKItem key)
        {
            // The cast keeps only the low byte, e.g. slot 256 becomes 0.
            caSlot = (byte)slot;
            caRID = key.RID;
            caIndex = key.RIDKeyIndex;
            caModulus = key.Modulus;
            caExp = key.Exponent;
            caCheckSum = key.CheckSum;
        }
    }
}
