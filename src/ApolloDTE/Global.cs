/*
 * Holds process-wide state: one signing HSM instance created by Init, and a fixed lookup from EMV
 * tag hex strings to readable names. Hsm stays null until Init runs, so Init must be called before
 * any code reads it. GetTagDesc reads only the static dictionary, so it works with or without
 * Init.
 */
using System.Collections.Generic;
using ApolloDTE.Models;

namespace ApolloDTE
{
    /// <summary>
    /// Program wide objects: the HSM that signs the writes, and the names of the EMV tags
    /// </summary>
    static class Global
    {
        /// <summary>
        /// Set only through Init. Each Init call swaps in a fresh SoftHsm, so later readers see the
        /// new instance rather than the earlier one.
        /// </summary>
        public static IHSM Hsm { get; private set; }

        /// <summary>
        /// Call once at start-up, before any code reads Hsm.
        /// </summary>
        public static void Init()
        {
            Hsm = new HSM.SoftHsm();
        }

        /// <summary>
        /// Upper-cases the tag before the lookup, so "9f02" and "9F02" both yield "Amount,
        /// Authorised (Numeric)". A null tag, or a tag with no entry such as "DF01", returns an
        /// empty string instead of throwing.
        /// </summary>
        public static string GetTagDesc(string Tag)
        {
            string desc;
            // The null check comes first because ToUpper on null would throw, and the
            // short-circuit && keeps that call from running.
            return Tag != null && TagDescriptions.TryGetValue(Tag.ToUpper(), out desc) ? desc : "";
        }

        /// <summary>
        /// Keys must be upper-case hex with no spaces, because lookups upper-case the input and a
        /// lower-case key would never match. Multi-byte tags such as 5F20 or DFDF21 are stored as
        /// their full concatenated hex. A duplicate key makes the collection initializer throw when
        /// the class is first initialised, which breaks every member of Global, Init included.
        /// </summary>
        private static Dictionary<string, string> TagDescriptions = new Dictionary<string, string>()
        {
            {"42", "Issuer Identification Number (IIN)" },
            {"4F", "Application Identifier (AID) - card" },
            {"50", "Application Label" },
            {"57", "Track 2 Equivalent Data" },
            {"5A", "Application Primary Account Number (PAN)" },
            {"5F20", "Cardholder Name" },
            {"5F24", "Application Expiration Date" },
            {"5F25", "Application Effective Date" },
            {"5F28", "Issuer Country Code" },
            {"5F2A", "Transaction Currency Code" },
            {"5F2D", "Language Preference" },
            {"5F30", "Service Code" },
            {"5F34", "Application PAN Sequence Number" },
            {"5F36", "Transaction Currency Exponent" },
            {"82", "Application Interchange Profile" },
            {"84", "Dedicated File (DF) Name" },
            {"87", "Application Priority Indicator" },
            {"8A", "Authorisation Response Code" },
            {"8C", "Card Risk Management Data Object List 1 (CDOL1)" },
            {"8D", "Card Risk Management Data Object List 2 (CDOL2)" },
            {"8E", "Cardholder Verification Method (CVM) List" },
            {"8F", "Certification Authority Public Key Index" },
            {"95", "Terminal Verification Results" },
            {"97", "Transaction Certificate Data Object List (TDOL)" },
            {"9A", "Transaction Date" },
            {"9B", "Transaction Status Information" },
            {"9C", "Transaction Type" },
            {"9F01", "Acquirer Identifier" },
            {"9F02", "Amount, Authorised (Numeric)" },
            {"9F03", "Amount, Other (Numeric)" },
            {"9F06", "Application Identifier (AID) - terminal" },
            {"9F07", "Application Usage Control" },
            {"9F08", "Application Version Number - card" },
            {"9F09", "Application Version Number - terminal" },
            {"9F0D", "Issuer Action Code - Default" },
            {"9F0E", "Issuer Action Code - Denial" },
            {"9F0F", "Issuer Action Code - Online" },
            {"9F10", "Issuer Application Data" },
            {"9F15", "Merchant Category Code" },
            {"9F16", "Merchant Identifier" },
            {"9F1A", "Terminal Country Code" },
            {"9F1B", "Terminal Floor Limit" },
            {"9F1C", "Terminal Identification" },
            {"9F1D", "Terminal Risk Management Data" },
            {"9F1E", "Interface Device (IFD) Serial Number" },
            {"9F21", "Transaction Time" },
            {"9F26", "Application Cryptogram" },
            {"9F27", "Cryptogram Information Data" },
            {"9F33", "Terminal Capabilities" },
            {"9F34", "Cardholder Verification Method (CVM) Results" },
            {"9F35", "Terminal Type" },
            {"9F36", "Application Transaction Counter (ATC)" },
            {"9F37", "Unpredictable Number" },
            {"9F39", "Point-of-Service (POS) Entry Mode" },
            {"9F3C", "Transaction Reference Currency Code" },
            {"9F3D", "Transaction Reference Currency Exponent" },
            {"9F40", "Additional Terminal Capabilities" },
            {"9F41", "Transaction Sequence Counter" },
            {"9F4E", "Merchant Name and Location" },
            {"9F53", "Transaction Category Code" },
            {"9F66", "Terminal Transaction Qualifiers (TTQ)" },
            {"9F6D", "Contactless Reader Capabilities" },
            {"9F6E", "Enhanced Contactless Reader Capabilities" },
            {"DFDF21", "Number of Application Slots" },
            {"DFDF2A", "Number of DRL Slots" },
            {"DFDF79", "CA Public Key RID" },
            {"DFDF7A", "CA Public Key Index" },
            {"DFDF7B", "CA Public Key Modulus" },
            {"DFDF7C", "CA Public Key Exponent" },
            {"DFDF7D", "CA Public Key Checksum" },
        };
    }
}
