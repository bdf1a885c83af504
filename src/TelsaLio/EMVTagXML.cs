/*
 * Writes an EMV tag configuration to a device through two callbacks supplied by the caller: a
 * package callback that builds a message and an update callback that sends it. CheckTag turns each
 * TagCfg into one string made of its tag, length and value. Any tag without a Tag or TagLen is
 * dropped from that string. UpdateConfig walks reader tags, then dynamic reader limit slots, then
 * plain slots, then application groups, sending one message per tag. UpdateConfigByGroup walks
 * them in the same order but sends one message per group. Both stop and return false at the first
 * step that reports failure, and the nested types define the XML shape, load and save it, and
 * flatten it into key/value pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio
{
    /// <summary>
    /// TelsaLio EMV Tag Specified by EMV Specification or TelsaLio
    /// </summary>
    public class EMVTagXML
    {
        /// <summary>
        /// Returns the string passed on to the callbacks, or "" to mean the tag is dropped. Callers
        /// treat an empty result as "skip", so a dropped tag never counts as a failure. The tag
        /// must not be null, because its fields are read directly.
        /// </summary>
        private static string CheckTag(TagCfg tag)
        {
            if (string.IsNullOrWhiteSpace(tag.Tag))
            {
                System.Diagnostics.Debug.WriteLine("Drop tag for invalid Tag : " + tag.Tag);
                return "";
            }
            // A tag that has a Tag but no TagLen is also dropped. TagValue may be empty, though:
            // Tag "DF01" with TagLen "0" still passes and yields "DF0100", because "0" is padded
            // to "00".
            if (string.IsNullOrWhiteSpace(tag.TagLen))
            {
                System.Diagnostics.Debug.WriteLine("Drop tag for invalid length : " + tag.Tag);
                return "";
            }
            // Each part is cleaned and padded to an even length on its own. For example, Tag
            // "DF01", TagLen "1" and TagValue "A" give "DF01" + "01" + "0A" = "DF01010A".
            return tag.ToString();
        }
        /// <summary>
        /// Concatenates the valid tags in array order, and dropped tags add nothing. An array whose
        /// tags are all invalid therefore yields "", and the overloads that use it return false
        /// without calling either callback. The array itself must be non-null, since LINQ Select
        /// throws ArgumentNullException on null.
        /// </summary>
        private static string CheckTag(TagCfg[] tags)
        {
            return string.Join("", tags.Select(x => CheckTag(x)));
        }

        #region PackageCallback
        /// <summary>
        /// Update EMV Tag
        /// </summary>
        /// <param name="tag"> EMVTag to be updated</param>
        /// <param name="tagType">Reader, Application or DynamicReaderLimits</param>
        /// <param name="slot">Slot Number if Tag is a Application or DynamicReaderLimits</param>
        /// <param name="database">Payment brand group of the tag</param>
        /// <param name="packageCallback">Callback that builds the message for the tag</param>
        /// <param name="updateCallback">Callback that writes the built message to the device</param>
        internal static bool UpdateTag(TagCfg tag, TagTypeValue tagType, int slot, int database, CallbackOperation<TagTypeValue, int, int, string, string> packageCallback, CallbackOperation<TagTypeValue, int, int, string, string, bool> updateCallback)
        {
            // Validation runs before any callback, so the package callback is never invoked for a
            // tag that CheckTag drops.
            string readerTag = CheckTag(tag);
            if (!string.IsNullOrWhiteSpace(readerTag))
            {
                // The package step only reports whether to go on. The message it built is fetched
                // separately through GetResult on the same callback object.
                bool bContinue = packageCallback.Invoke(tagType, slot, database, readerTag);
                // GetResult is read before bContinue is tested, so it is fetched even when
                // packaging refused. Its value is used only on the success path.
                string readerTagContent = packageCallback.GetResult();
                if (bContinue)
                {
                    // The update callback receives both the cleaned tag string and the built
                    // content. Its bool becomes this method's result as is.
                    bContinue = updateCallback.Invoke(tagType, slot, database, readerTag, readerTagContent);
                    return bContinue;
                }
            }
            // Reached both for a dropped tag and for a refused package step. The caller gets false
            // in either case and cannot tell the two apart.
            return false;
        }
        /// <summary>
        /// Update EMV Tag Asynchronously
        /// </summary>
        /// <param name="tag"> EMVTag to be updated</param>
        /// <param name="tagType">Reader, Application or DynamicReaderLimits</param>
        /// <param name="slot">Slot Number if Tag is a Application or DynamicReaderLimits</param>
        /// <param name="database">Payment brand group of the tag</param>
        /// <param name="packageCallback">Callback that builds the message for the tag</param>
        /// <param name="updateCallback">Async callback that writes the built message to the device</param>
        internal static async Task<bool> UpdateTag(TagCfg tag, TagTypeValue tagType, int slot, int database, CallbackOperation<TagTypeValue, int, int, string, string> packageCallback, AsyncCallbackOperation<TagTypeValue, int, int, string, string, bool> updateCallback)
        {
            // Behaves like the synchronous version, except that the update step is awaited. The
            // package step stays synchronous, so it runs on the caller's thread before the first
            // await.
            string readerTag = CheckTag(tag);
            if (!string.IsNullOrWhiteSpace(readerTag))
            {
                bool bContinue = packageCallback.Invoke(tagType, slot, database, readerTag);
                string readerTagContent = packageCallback.GetResult();
                if (bContinue)
                {
                    // The write is awaited before returning, so one call never has more than one
                    // write in flight.
                    bContinue = await updateCallback.Invoke(tagType, slot, database, readerTag, readerTagContent);
                    return bContinue;
                }
            }
            return false;
        }
        /// <summary>
        /// Update EMV Tag Asynchronously
        /// </summary>
        /// <param name="tag"> EMVTag to be updated</param>
        /// <param name="tagType">Reader, Application or DynamicReaderLimits</param>
        /// <param name="slot">Slot Number if Tag is a Application or DynamicReaderLimits</param>
        /// <param name="database">Payment brand group of the tag</param>
        /// <param name="packageCallback">Async callback that builds the message for the tag</param>
        /// <param name="updateCallback">Async callback that writes the built message to the device</param>
        internal static async Task<bool> UpdateTag(TagCfg tag, TagTypeValue tagType, int slot, int database, AsyncCallbackOperation<TagTypeValue, int, int, string, string> packageCallback, AsyncCallbackOperation<TagTypeValue, int, int, string, string, bool> updateCallback)
        {
            // Here both steps are asynchronous, and the package step is awaited before GetResult
            // is read.
            string readerTag = CheckTag(tag);
            if (!string.IsNullOrWhiteSpace(readerTag))
            {
                bool bContinue = await packageCallback.Invoke(tagType, slot, database, readerTag);
                // Read only after the awaited package step has finished, so the content matches
                // the build that just ran.
                string readerTagContent = packageCallback.GetResult();
                if (bContinue)
                {
                    bContinue = await updateCallback.Invoke(tagType, slot, database, readerTag, readerTagContent);
                    return bContinue;
                }
            }
            return false;
        }
        /// <summary>
        /// The tags of the array are joined into one string and sent as a single message. For
        /// example, {"DF01","1","A"} and {"DF02","1","B"} become "DF01010ADF02010B".
        /// </summary>
        internal static bool UpdateTag(TagCfg[] tag, TagTypeValue tagType, int slot, int database, CallbackOperation<TagTypeValue, int, int, string, string> packageCallback, CallbackOperation<TagTypeValue, int, int, string, string, bool> updateCallback)
        {
            // If every tag in the array is invalid, the joined string is empty and the method
            // returns false with no callback invoked.
            string readerTag = CheckTag(tag);
            if (!string.IsNullOrWhiteSpace(readerTag))
            {
                bool bContinue = packageCallback.Invoke(tagType, slot, database, readerTag);
                string readerTagContent = packageCallback.GetResult(); 
                if (bContinue)
                {
                    bContinue = updateCallback.Invoke(tagType, slot, database, readerTag, readerTagContent);
                    return bContinue;
                }
            }
            return false;
        }
        /// <summary>
        /// Same joined single-message behaviour as the synchronous array overload, with the update
        /// step awaited.
        /// </summary>
        internal static async Task<bool> UpdateTag(TagCfg[] tag, TagTypeValue tagType, int slot, int database, CallbackOperation<TagTypeValue, int, int, string, string> packageCallback, AsyncCallbackOperation<TagTypeValue, int, int, string, string, bool> updateCallback)
        {
            string readerTag = CheckTag(tag);
            if (!string.IsNullOrWhiteSpace(readerTag))
            {
                bool bContinue = packageCallback.Invoke(tagType, slot, database, readerTag);
                string readerTagContent = packageCallback.GetResult();
                if (bContinue)
                {
                    bContinue = await updateCallback.Invoke(tagType, slot, database, readerTag, readerTagContent);
                    return bContinue;
                }
            }
            return false;
        }
        /// <summary>
        /// Takes a string that is already formatted and skips CheckTag. Only an empty or whitespace
        /// string is rejected. UpdateConfig and UpdateConfigByGroup call this overload after
        /// running CheckTag themselves.
        /// </summary>
        internal static bool UpdateTag(string  tag, TagTypeValue tagType, int slot, int database, CallbackOperation<TagTypeValue, int, int, string, string> packageCallback, CallbackOperation<TagTypeValue, int, int, string, string, bool> updateCallback)
        {
            // The string is passed through unchanged, so whatever the caller built, including
            // several tags concatenated together, reaches the callbacks as one message.
            string readerTag = tag;
            if (!string.IsNullOrWhiteSpace(readerTag))
            {
                bool bContinue = packageCallback.Invoke(tagType, slot, database, readerTag);
                string readerTagContent = packageCallback.GetResult();
                if (bContinue)
                {
                    bContinue = updateCallback.Invoke(tagType, slot, database, readerTag, readerTagContent);
                    return bContinue;
                }
            }
            return false;
        }
        /// <summary>
        /// Same pre-formatted path as the previous overload, with only the update step awaited.
        /// </summary>
        internal static async Task<bool> UpdateTag(string tag, TagTypeValue tagType, int slot, int database, CallbackOperation<TagTypeValue, int, int, string, string> packageCallback, AsyncCallbackOperation<TagTypeValue, int, int, string, string, bool> updateCallback)
        {
            string readerTag = tag;
            if (!string.IsNullOrWhiteSpace(readerTag))
            {
                bool bContinue = packageCallback.Invoke(tagType, slot, database, readerTag);
                string readerTagContent = packageCallback.GetResult();
                if (bContinue)
                {
                    bContinue = await updateCallback.Invoke(tagType, slot, database, readerTag, readerTagContent);
                    return bContinue;
                }
            }
            return false;
        }
        /// <summary>
        /// Same pre-formatted path, with both the package and the update steps awaited.
        /// </summary>
        internal static async Task<bool> UpdateTag(string tag, TagTypeValue tagType, int slot, int database, AsyncCallbackOperation<TagTypeValue, int, int, string, string> packageCallback, AsyncCallbackOperation<TagTypeValue, int, int, string, string, bool> updateCallback)
        {
            string readerTag = tag;
            if (!string.IsNullOrWhiteSpace(readerTag))
            {
                bool bContinue = await packageCallback.Invoke(tagType, slot, database, readerTag);
                string readerTagContent = packageCallback.GetResult();
                if (bContinue)
                {
                    bContinue = await updateCallback.Invoke(tagType, slot, database, readerTag, readerTagContent);
                    return bContinue;
                }
            }
            return false;
        }
        /// <summary>
        /// Passes the TagCfg object itself to the callbacks rather than a string. Only Tag is
        /// checked here, so a tag without TagLen reaches the callbacks unless the caller filters
        /// first, as the TagCfg form of UpdateConfig does. The tag must be non-null.
        /// </summary>
        internal static async Task<bool> UpdateTag(TagCfg tag, TagTypeValue tagType, int slot, int database, AsyncCallbackOperation<TagTypeValue, int, int, TagCfg, string> packageCallback, AsyncCallbackOperation<TagTypeValue, int, int, TagCfg, string, bool> updateCallback)
        {
            // The callbacks receive the raw, uncleaned fields, so any spaces or odd-length padding
            // must be handled inside them.
            TagCfg readerTag = tag;
            if (!string.IsNullOrWhiteSpace(tag.Tag))
            {
                bool bContinue = await packageCallback.Invoke(tagType, slot, database, readerTag);
                string readerTagContent = packageCallback.GetResult();
                if (bContinue)
                {
                    bContinue = await updateCallback.Invoke(tagType, slot, database, readerTag, readerTagContent);
                    return bContinue;
                }
            }
            return false;
        }
        /// <summary>
        /// Passes a whole TagCfg array to the callbacks with no per-tag validation. A null or empty
        /// array returns true, whereas the other overloads return false when there is nothing to
        /// send. This lets the TagCfg[] form of UpdateConfigByGroup skip empty slots without
        /// aborting.
        /// </summary>
        internal static async Task<bool> UpdateTag( TagCfg[] tag, TagTypeValue tagType, int slot, int database, AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string> packageCallback, AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string,bool> updateCallback)
        {
            TagCfg[] readerTag = tag;
            if (tag != null && tag.Count() > 0)
            {
                bool bContinue = await packageCallback.Invoke(tagType, slot, database, readerTag);
                string readerTagContent = packageCallback.GetResult();
                if (bContinue)
                {
                    bContinue = await updateCallback.Invoke(tagType, slot, database, readerTag, readerTagContent);
                    return bContinue;
                }
                // A refused package step is a failure and stops the caller's walk.
                return false;
            }
            // Nothing to send counts as success.
            return true;
        }

        /// <summary>
        /// Update the EMV Tags of a configuration one by one
        /// </summary>
        /// <param name="config">EMV Tag configuration to be written</param>
        /// <param name="packageCallback">Callback that builds the message for each tag</param>
        /// <param name="updateCallback">Callback that writes the built message to the device</param>
        internal static bool UpdateConfig(TAGconfig config, CallbackOperation<TagTypeValue, int, int, string, string> packageCallback, CallbackOperation<TagTypeValue, int, int, string, string,bool> updateCallback)
        {
            // A null config returns true with nothing written. Since FromReader returns null on a
            // parse error, passing its result straight in reports success for an unreadable file.
            if (config != null)
            {
                int database = 0;
                // The brand group ID becomes the database number passed to every callback.
                // int.Parse accepts surrounding whitespace and a sign, so " 12 " gives 12. Input
                // such as "12a" or "0x0C" throws FormatException, and anything beyond int.MaxValue
                // throws OverflowException; both are swallowed, leaving database at 0.
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try
                    {
                        database = int.Parse(config.PaymentBrandGroupID);
                    }
                    catch { }
                }
                // Overwritten on each iteration; it holds only the current tag's string, not a
                // running total.
                string readerTag = "";
                if (config.ReaderTag != null)
                {
                    // Reader tags are always sent with slot 0 and TagTypeValue.Reader.
                    foreach (TagCfg tag in config.ReaderTag)
                    {
                        readerTag = CheckTag(tag);
                        if (!string.IsNullOrWhiteSpace(readerTag))
                        {
                            // One message per tag. The first failure returns false at once, and
                            // tags already written before it stay written, because nothing is
                            // rolled back here.
                            bool success = UpdateTag(readerTag, TagTypeValue.Reader, 0, database, packageCallback,updateCallback);
                            if (!success)
                                return false;
                        }
                    }
                }
                // Dynamic reader limit slots come second. The order across sections is fixed:
                // reader, dynamic reader limits, plain slots, application groups.
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        string DRLTag = "";
                        // ApplTag is iterated directly, so it must be non-null. A SlotApplTagCfg
                        // starts with an empty array, which gives zero iterations.
                        foreach (TagCfg tag in slot.ApplTag)
                        {
                            DRLTag = CheckTag(tag);
                            if (!string.IsNullOrWhiteSpace(DRLTag))
                            {
                                // Each tag carries its slot's SlotNum as the slot argument.
                                bool success = UpdateTag(DRLTag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, packageCallback, updateCallback);
                                if (!success)
                                    return false;
                            }
                        }
                    }
                }
                // Plain slots and the slots inside application groups both produce Application
                // writes. If the same SlotNum appears in both, the group's tags are sent later.
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        string SlotTag = "";
                        foreach (TagCfg tag in slot.ApplTag)
                        {
                            SlotTag = CheckTag(tag);
                            if (!string.IsNullOrWhiteSpace(SlotTag))
                            {
                                bool success = UpdateTag(SlotTag, TagTypeValue.Application, slot.SlotNum, database, packageCallback, updateCallback);
                                if (!success)
                                    return false;
                            }
                        }
                    }
                }
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg application in config.ApplicationTagCfgs)
                    {
                        // Application groups add one more level of nesting. EMVTagGroupDesc is not
                        // passed to the callbacks, and SlotApplTag on each group must be non-null
                        // to be iterated.
                        foreach (SlotApplTagCfg slot in application.SlotApplTag)
                        {
                            string SlotTag = "";
                            foreach (TagCfg tag in slot.ApplTag)
                            {
                                SlotTag = CheckTag(tag);
                                if (!string.IsNullOrWhiteSpace(SlotTag))
                                {
                                    bool success = UpdateTag(SlotTag, TagTypeValue.Application, slot.SlotNum, database, packageCallback, updateCallback);
                                    if (!success)
                                        return false;
                                }
                            }
                        }
                    }
                }
            }
            // True means every valid tag was sent successfully. Dropped tags and empty sections do
            // not affect the result.
            return true;
        }

        /// <summary>
        /// Update the EMV Tags of a configuration one by one Asynchronously
        /// </summary>
        /// <param name="config">EMV Tag configuration to be written</param>
        /// <param name="packageCallback">Callback that builds the message for each tag</param>
        /// <param name="updateCallback">Async callback that writes the built message to the device</param>
        internal static async Task<bool> UpdateConfig(TAGconfig config, CallbackOperation<TagTypeValue, int, int, string, string> packageCallback, AsyncCallbackOperation<TagTypeValue, int, int, string, string,bool> updateCallback)
        {
            // Same traversal and failure rules as the synchronous UpdateConfig. Each write is
            // awaited before the next tag is processed, so writes stay strictly in order.
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try
                    {
                        database = int.Parse(config.PaymentBrandGroupID);
                    }
                    catch { }
                }
                string readerTag = "";
                if (config.ReaderTag != null)
                {
                    foreach (TagCfg tag in config.ReaderTag)
                    {
                        readerTag = CheckTag(tag);
                        if (!string.IsNullOrWhiteSpace(readerTag))
                        {
                            // Awaited inside the loop, so a failure stops the walk before any
                            // later tag is packaged.
                            bool success = await UpdateTag(readerTag, TagTypeValue.Reader, 0, database, packageCallback, updateCallback);
                            if (!success)
                                return false;
                        }
                    }
                }
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        string DRLTag = "";
                        foreach (TagCfg tag in slot.ApplTag)
                        {
                            DRLTag = CheckTag(tag);
                            if (!string.IsNullOrWhiteSpace(DRLTag))
                            {
                                // Dynamic reader limit tags are awaited one by one, just like
                                // reader tags.
                                bool success = await UpdateTag(DRLTag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, packageCallback, updateCallback);
                                if (!success)
                                    return false;
                            }
                        }
                    }
                }
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        string SlotTag = "";
                        foreach (TagCfg tag in slot.ApplTag)
                        {
                            SlotTag = CheckTag(tag);
                            if (!string.IsNullOrWhiteSpace(SlotTag))
                            {
                                bool success = await UpdateTag(SlotTag, TagTypeValue.Application, slot.SlotNum, database, packageCallback, updateCallback);
                                if (!success)
                                    return false;
                            }
                        }
                    }
                }
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg application in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in application.SlotApplTag)
                        {
                            string SlotTag = "";
                            foreach (TagCfg tag in slot.ApplTag)
                            {
                                SlotTag = CheckTag(tag);
                                if (!string.IsNullOrWhiteSpace(SlotTag))
                                {
                                    bool success = await UpdateTag(SlotTag, TagTypeValue.Application, slot.SlotNum, database,packageCallback, updateCallback);
                                    if (!success)
                                        return false;
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Update the EMV Tags of a configuration one by one Asynchronously
        /// </summary>
        /// <param name="config">EMV Tag configuration to be written</param>
        /// <param name="packageCallback">Async callback that builds the message for each tag</param>
        /// <param name="updateCallback">Async callback that writes the built message to the device</param>
        internal static async Task<bool> UpdateConfig(TAGconfig config, AsyncCallbackOperation<TagTypeValue, int, int, string, string> packageCallback, AsyncCallbackOperation<TagTypeValue, int, int, string, string,bool> updateCallback)
        {
            // Same traversal as the other UpdateConfig forms, with both the package and the update
            // steps awaited for every tag.
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try
                    {
                        database = int.Parse(config.PaymentBrandGroupID);
                    }
                    catch { }
                }
                string readerTag = "";
                if (config.ReaderTag != null)
                {
                    foreach (TagCfg tag in config.ReaderTag)
                    {
                        readerTag = CheckTag(tag);
                        if (!string.IsNullOrWhiteSpace(readerTag))
                        {
                            // Each awaited call finishes both steps for one tag before the loop
                            // moves on.
                            bool success = await UpdateTag(readerTag, TagTypeValue.Reader, 0, database, packageCallback, updateCallback);
                            if (!success)
                                return false;
                        }
                    }
                }
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        string DRLTag = "";
                        foreach (TagCfg tag in slot.ApplTag)
                        {
                            DRLTag = CheckTag(tag);
                            if (!string.IsNullOrWhiteSpace(DRLTag))
                            {
                                bool success = await UpdateTag(DRLTag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, packageCallback, updateCallback);
                                if (!success)
                                    return false;
                            }
                        }
                    }
                }
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        string SlotTag = "";
                        foreach (TagCfg tag in slot.ApplTag)
                        {
                            SlotTag = CheckTag(tag);
                            if (!string.IsNullOrWhiteSpace(SlotTag))
                            {
                                bool success = await UpdateTag(SlotTag, TagTypeValue.Application, slot.SlotNum, database, packageCallback, updateCallback);
                                if (!success)
                                    return false;
                            }
                        }
                    }
                }
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg application in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in application.SlotApplTag)
                        {
                            string SlotTag = "";
                            foreach (TagCfg tag in slot.ApplTag)
                            {
                                SlotTag = CheckTag(tag);
                                if (!string.IsNullOrWhiteSpace(SlotTag))
                                {
                                    bool success = await UpdateTag(SlotTag, TagTypeValue.Application, slot.SlotNum, database, packageCallback, updateCallback);
                                    if (!success)
                                        return false;
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Update the EMV Tags of a configuration one by one Asynchronously
        /// </summary>
        /// <param name="config">EMV Tag configuration to be written</param>
        /// <param name="packageCallback">Async callback that builds the message for each EMVTag</param>
        /// <param name="updateCallback">Async callback that writes the built message to the device</param>
        internal static async Task<bool> UpdateConfig(TAGconfig config, AsyncCallbackOperation<TagTypeValue, int, int, TagCfg, string> packageCallback, AsyncCallbackOperation<TagTypeValue, int, int, TagCfg, string, bool> updateCallback)
        {
            // CheckTag is still used as a filter, but its string is thrown away. The raw TagCfg is
            // passed on, so the callbacks see the uncleaned Tag, TagLen and TagValue.
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try
                    {
                        database = int.Parse(config.PaymentBrandGroupID);
                    }
                    catch { }
                }
                string readerTag = "";
                if (config.ReaderTag != null)
                {
                    foreach (TagCfg tag in config.ReaderTag)
                    {
                        // Only decides whether the tag is sent; the value in readerTag is not
                        // given to the callbacks.
                        readerTag = CheckTag(tag);
                        if (!string.IsNullOrWhiteSpace(readerTag))
                        {
                            // Calls the TagCfg overload, which checks Tag again but not TagLen;
                            // TagLen was already checked by CheckTag just above.
                            bool success = await UpdateTag(tag, TagTypeValue.Reader, 0, database, packageCallback, updateCallback);
                            if (!success)
                                return false;
                        }
                    }
                }
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        string DRLTag = "";
                        foreach (TagCfg tag in slot.ApplTag)
                        {
                            DRLTag = CheckTag(tag);
                            if (!string.IsNullOrWhiteSpace(DRLTag))
                            {
                                // Same filtering rule for dynamic reader limit tags: CheckTag
                                // decides, and the TagCfg object is sent.
                                bool success = await UpdateTag(tag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database,packageCallback, updateCallback);
                                if (!success)
                                    return false;
                            }
                        }
                    }
                }
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        string SlotTag = "";
                        foreach (TagCfg tag in slot.ApplTag)
                        {
                            SlotTag = CheckTag(tag);
                            if (!string.IsNullOrWhiteSpace(SlotTag))
                            {
                                bool success = await UpdateTag(tag, TagTypeValue.Application, slot.SlotNum, database, packageCallback, updateCallback);
                                if (!success)
                                    return false;
                            }
                        }
                    }
                }
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg application in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in application.SlotApplTag)
                        {
                            string SlotTag = "";
                            foreach (TagCfg tag in slot.ApplTag)
                            {
                                SlotTag = CheckTag(tag);
                                if (!string.IsNullOrWhiteSpace(SlotTag))
                                {
                                    bool success = await UpdateTag(tag, TagTypeValue.Application, slot.SlotNum, database,packageCallback, updateCallback);
                                    if (!success)
                                        return false;
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Update the EMV Tags of a configuration, one message per tag group
        /// </summary>
        /// <param name="config">EMV Tag configuration to be written</param>
        /// <param name="packageCallback">Callback that builds the message for each tag group</param>
        /// <param name="updateCallback">Callback that writes the built message to the device</param>
        internal static bool UpdateConfigByGroup(TAGconfig config, CallbackOperation<TagTypeValue, int, int, string, string> packageCallback, CallbackOperation<TagTypeValue, int, int, string, string,bool> updateCallback)
        {
            // Sends one message per group instead of one per tag. The groups are all reader tags
            // together, each dynamic reader limit slot, each plain slot, and each slot inside an
            // application group.
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try
                    {
                        database = int.Parse(config.PaymentBrandGroupID);
                    }
                    catch { }
                }
                // Starts empty and grows with each valid reader tag.
                string readerTag = "";
                if (config.ReaderTag != null)
                {
                    foreach (TagCfg tag in config.ReaderTag)
                    {
                        // The strings are appended, so {"DF01","1","A"} and {"DF02","1","B"} build
                        // "DF01010ADF02010B". A dropped tag adds "".
                        readerTag += CheckTag(tag);
                    }
                    // Sent once after the loop. If every reader tag was dropped, nothing is sent
                    // and this section does not fail.
                    if (!string.IsNullOrWhiteSpace(readerTag))
                    {
                        bool success = UpdateTag(readerTag, TagTypeValue.Reader, 0, database, packageCallback,updateCallback);
                        if (!success)
                            return false;

                    }
                }
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        // Reset for each slot, so every slot becomes its own message and no slot's
                        // tags leak into the next.
                        string DRLTag = "";
                        foreach (TagCfg tag in slot.ApplTag)
                        {
                            DRLTag += CheckTag(tag);
                        }
                        // An empty slot, or one with only invalid tags, is skipped rather than
                        // treated as a failure.
                        if (!string.IsNullOrWhiteSpace(DRLTag))
                        {
                            bool success = UpdateTag(DRLTag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, packageCallback, updateCallback);
                            if (!success)
                                return false;
                        }
                    }
                }
                // Plain slots follow the same per-slot accumulation as dynamic reader limit slots,
                // but are sent as Application.
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        string SlotTag = "";
                        foreach (TagCfg tag in slot.ApplTag)
                        {
                            SlotTag += CheckTag(tag);
                        }
                        if (!string.IsNullOrWhiteSpace(SlotTag))
                        {
                            bool success = UpdateTag(SlotTag, TagTypeValue.Application, slot.SlotNum, database, packageCallback,updateCallback);
                            if (!success)
                                return false;
                        }
                    }
                }
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg application in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in application.SlotApplTag)
                        {
                            // Reset for each slot inside a group, so a group with three slots
                            // sends three messages.
                            string SlotTag = "";
                            foreach (TagCfg tag in slot.ApplTag)
                            {
                                SlotTag += CheckTag(tag);
                            }
                            if (!string.IsNullOrWhiteSpace(SlotTag))
                            {
                                bool success = UpdateTag(SlotTag, TagTypeValue.Application, slot.SlotNum, database, packageCallback, updateCallback);
                                if (!success)
                                    return false;
                            }
                        }
                    }
                }
            }
            // True when every non-empty group was sent successfully, or when config was null.
            return true;
        }

        /// <summary>
        /// Update the EMV Tags of a configuration Asynchronously, one message per tag group
        /// </summary>
        /// <param name="config">EMV Tag configuration to be written</param>
        /// <param name="packageCallback">Callback that builds the message for each tag group</param>
        /// <param name="updateCallback">Async callback that writes the built message to the device</param>
        internal static async Task<bool> UpdateConfigByGroup(TAGconfig config, CallbackOperation< TagTypeValue, int, int, string, string> packageCallback, AsyncCallbackOperation<TagTypeValue, int, int, string, string,bool> updateCallback)
        {
            // Same grouping as the synchronous UpdateConfigByGroup, with the package step
            // synchronous and each group's write awaited before the next.
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try
                    {
                        database = int.Parse(config.PaymentBrandGroupID);
                    }
                    catch { }
                }
                string readerTag = "";
                if (config.ReaderTag != null)
                {
                    foreach (TagCfg tag in config.ReaderTag)
                    {
                        readerTag += CheckTag(tag);
                    }
                    if (!string.IsNullOrWhiteSpace(readerTag))
                    {
                        // The whole reader group is awaited as one write before any slot is
                        // touched.
                        bool success = await UpdateTag(readerTag, TagTypeValue.Reader, 0, database, packageCallback,updateCallback);
                        if (!success)
                            return false;

                    }
                }
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        string DRLTag = "";
                        foreach (TagCfg tag in slot.ApplTag)
                        {
                            DRLTag += CheckTag(tag);
                        }
                        if (!string.IsNullOrWhiteSpace(DRLTag))
                        {
                            bool success = await UpdateTag(DRLTag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, packageCallback,updateCallback);
                            if (!success)
                                return false;
                        }
                    }
                }
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        string SlotTag = "";
                        foreach (TagCfg tag in slot.ApplTag)
                        {
                            SlotTag += CheckTag(tag);
                        }
                        if (!string.IsNullOrWhiteSpace(SlotTag))
                        {
                            bool success = await UpdateTag(SlotTag, TagTypeValue.Application, slot.SlotNum, database, packageCallback, updateCallback);
                            if (!success)
                                return false;
                        }
                    }
                }
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg application in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in application.SlotApplTag)
                        {
                            string SlotTag = "";
                            foreach (TagCfg tag in slot.ApplTag)
                            {
                                SlotTag += CheckTag(tag);
                            }
                            if (!string.IsNullOrWhiteSpace(SlotTag))
                            {
                                bool success = await UpdateTag(SlotTag, TagTypeValue.Application, slot.SlotNum, database, packageCallback, updateCallback);
                                if (!success)
                                    return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Update the EMV Tags of a configuration Asynchronously, one message per tag group
        /// </summary>
        /// <param name="config">EMV Tag configuration to be written</param>
        /// <param name="packageCallback">Async callback that builds the message for each tag group</param>
        /// <param name="updateCallback">Async callback that writes the built message to the device</param>
        internal static async Task<bool> UpdateConfigByGroup(TAGconfig config, AsyncCallbackOperation<TagTypeValue, int, int, string, string> packageCallback, AsyncCallbackOperation<TagTypeValue, int, int, string, string,bool> updateCallback)
        {
            // Same grouping, with both the package and the update steps awaited for each group.
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try
                    {
                        database = int.Parse(config.PaymentBrandGroupID);
                    }
                    catch { }
                }
                string readerTag = "";
                if (config.ReaderTag != null)
                {
                    foreach (TagCfg tag in config.ReaderTag)
                    {
                        readerTag += CheckTag(tag);
                    }
                    if (!string.IsNullOrWhiteSpace(readerTag))
                    {
                        // Awaited so that the reader message completes before the dynamic reader
                        // limit messages are built.
                        bool success = await UpdateTag(readerTag, TagTypeValue.Reader, 0, database, packageCallback, updateCallback);
                        if (!success)
                            return false;

                    }
                }
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        string DRLTag = "";
                        foreach (TagCfg tag in slot.ApplTag)
                        {
                            DRLTag += CheckTag(tag);
                        }
                        if (!string.IsNullOrWhiteSpace(DRLTag))
                        {
                            bool success = await UpdateTag(DRLTag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, packageCallback, updateCallback);
                            if (!success)
                                return false;
                        }
                    }
                }
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        string SlotTag = "";
                        foreach (TagCfg tag in slot.ApplTag)
                        {
                            SlotTag += CheckTag(tag);
                        }
                        if (!string.IsNullOrWhiteSpace(SlotTag))
                        {
                            bool success = await UpdateTag(SlotTag, TagTypeValue.Application, slot.SlotNum, database, packageCallback,updateCallback);
                            if (!success)
                                return false;
                        }
                    }
                }
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg application in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in application.SlotApplTag)
                        {
                            string SlotTag = "";
                            foreach (TagCfg tag in slot.ApplTag)
                            {
                                SlotTag += CheckTag(tag);
                            }
                            if (!string.IsNullOrWhiteSpace(SlotTag))
                            {
                                bool success = await UpdateTag(SlotTag, TagTypeValue.Application, slot.SlotNum, database, packageCallback, updateCallback);
                                if (!success)
                                    return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Update the EMV Tags of a configuration Asynchronously, one message per tag group
        /// </summary>
        /// <param name="config">EMV Tag configuration to be written</param>
        /// <param name="packageCallback">Async callback that builds the message for each tag group</param>
        /// <param name="updateCallback">Async callback that writes the built message to the device</param>
        internal static async Task<bool> UpdateConfigByGroup(TAGconfig config, AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string> packageCallback, AsyncCallbackOperation<TagTypeValue, int, int, TagCfg[], string,bool> updateCallback)
        {
            // Hands each group's raw TagCfg array to the callbacks. No CheckTag filtering is done,
            // so tags with a missing Tag or TagLen reach the callbacks, and cleaning is up to
            // them.
            if (config != null)
            {
                int database = 0;
                if (!string.IsNullOrWhiteSpace(config.PaymentBrandGroupID))
                {
                    try
                    {
                        database = int.Parse(config.PaymentBrandGroupID);
                    }
                    catch { }
                }
                // A non-null but empty ReaderTag array reaches UpdateTag, which returns true, so
                // the walk continues.
                if (config.ReaderTag != null)
                {
                    bool success = await UpdateTag(config.ReaderTag, TagTypeValue.Reader, 0, database, packageCallback, updateCallback);
                    if (!success)
                        return false;
                }
                if (config.DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.DRLSlotApplTag)
                    {
                        // A slot whose ApplTag is still the default empty array returns true and
                        // is passed over.
                        bool success = await UpdateTag(slot.ApplTag, TagTypeValue.DynamicReaderLimits, slot.SlotNum, database, packageCallback, updateCallback);
                        if (!success)
                            return false;
                    }
                }
                if (config.SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slot in config.SlotApplTag)
                    {
                        bool success = await UpdateTag(slot.ApplTag, TagTypeValue.Application, slot.SlotNum, database,packageCallback, updateCallback);
                        if (!success)
                            return false;
                    }
                }
                // Application groups are walked after plain slots, as in the other forms.
                if (config.ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg application in config.ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slot in application.SlotApplTag)
                        {
                            bool success = await UpdateTag(slot.ApplTag, TagTypeValue.Application, slot.SlotNum, database, packageCallback, updateCallback);
                            if (!success)
                                return false;
                        }
                    }
                }
            }
            return true;
        }
        #endregion
        /// <summary>
        /// Nested without an access modifier, so it is private to EMVTagXML. The members take the
        /// values 0 to 8 in declared order, and FactoryDefault is fixed at 0xFF (255).
        /// </summary>
        enum TagOperationValue
        {
            ReadReaderTag,
            ReadAllReaderTag,
            ReadApplicationTag,
            ReadAllApplicationTag,
            WriteReaderTag,
            WriteApplicationTag,
            ReadDRLTags,
            WriteDRLTags,
            ReadAllDRLTags,
            FactoryDefault = 0xFF
        }
        /// <summary>
        /// This value is passed as the first argument to both callbacks for every message. Reader
        /// is 0, Application is 0x80 (128) and DynamicReaderLimits is 0xC0 (192), so changing a
        /// value changes what the callbacks receive.
        /// </summary>
        public enum TagTypeValue
        {
            Reader, Application = 0x80, DynamicReaderLimits = 0xC0
        }
        /// <summary>
        /// Root of the XML document that XmlSerializer reads and writes. Each public field maps to
        /// an attribute or element as marked.
        /// </summary>
        public class TAGconfig
        {
            /// <summary>
            /// Parsed into the database number by UpdateConfig and UpdateConfigByGroup. A value
            /// that cannot be parsed falls back to 0.
            /// </summary>
            [XmlAttribute("PaymentBrandGroupID")]
            public string PaymentBrandGroupID;
            /// <summary>
            /// Carried through XML round trips; it is not read by the update methods.
            /// </summary>
            [XmlAttribute("PaymentBrandGroupDescription")]
            public string PaymentBrandGroupDescription;
            /// <summary>
            /// Wrapped array: a &lt;ReaderTags&gt; element containing repeated &lt;ReaderTag&gt;
            /// elements, each holding Tag, TagLen and TagValue.
            /// </summary>
            [XmlArray("ReaderTags")]
            [XmlArrayItem("ReaderTag", typeof(TagCfg))]
            public TagCfg[] ReaderTag;
            /// <summary>
            /// Wrapped as &lt;Slots&gt; containing &lt;SlotApplTag&gt; items. These are sent as
            /// Application tags, using each item's SlotNum.
            /// </summary>
            [XmlArray("Slots")]
            [XmlArrayItem("SlotApplTag", typeof(SlotApplTagCfg))]
            public SlotApplTagCfg[] SlotApplTag;
            /// <summary>
            /// Wrapped as &lt;DynamicReaderLimitsTagCfg&gt; containing &lt;SlotApplTag&gt; items.
            /// These are sent as DynamicReaderLimits tags.
            /// </summary>
            [XmlArray("DynamicReaderLimitsTagCfg")]
            [XmlArrayItem("SlotApplTag", typeof(SlotApplTagCfg))]
            public SlotApplTagCfg[] DRLSlotApplTag;
            /// <summary>
            /// XmlElement on an array gives unwrapped, repeated &lt;ApplicationTagCfg&gt; elements
            /// directly under the root, with no container element.
            /// </summary>
            [XmlElement("ApplicationTagCfg")]
            public ApplicationTagCfg[] ApplicationTagCfgs;

            /// <summary>
            /// Any exception during deserialization is caught and logged, and null is returned, so
            /// callers must check for null. The reader is not disposed here and stays owned by the
            /// caller.
            /// </summary>
            public static TAGconfig FromReader(StreamReader t)
            {
                try
                {
                    // A new serializer is built on each call, with no caching in this class.
                    XmlSerializer serializer = new XmlSerializer(typeof(TAGconfig));
                    return (TAGconfig)serializer.Deserialize(t);
                }
                catch (Exception ex)
                {
                    // Only the message is logged; the exception is not rethrown.
                    System.Diagnostics.Debug.WriteLine("XML Deserialze failed for TagConfig :" + ex.Message);
                }
                return null;
            }
            /// <summary>
            /// The StreamReader is created outside FromReader's try block, so a missing file or an
            /// I/O error propagates as an exception, while malformed XML returns null. The using
            /// block closes the file after parsing.
            /// </summary>
            public static TAGconfig fromFile(string FileName)
            {
                using (StreamReader reader = new StreamReader(FileName))
                {
                    return FromReader(reader);
                }
            }
            /// <summary>
            /// StreamWriter with only a path creates the file or overwrites an existing one, and
            /// writes UTF-8 by default. Serializer and I/O exceptions are not caught here.
            /// </summary>
            public void ToXMLFile(string fileName)
            {
                // Create an Instance of XMLSerializer and call it "serializer"
                // this instance will be capable of handling objects of type "TAGconfig"
                XmlSerializer serializer = new XmlSerializer(typeof(TAGconfig));

                // Initialize a writer with the desired file name (e.g. "TAGconfig.xml"
                using (StreamWriter writer = new StreamWriter(fileName))
                {
                    // Serialize the current instance of the object "TAGconfig" into XML format
                    serializer.Serialize(writer, this);

                    // Close the writer and dispose of the allocated resources
                    writer.Close();
                }
            }
            /// <summary>
            /// Flattens the configuration into tag/value pairs in the same section order that
            /// UpdateConfig uses. TagLen is left out, and CheckTag is not applied, so a tag with an
            /// empty Tag still appears, with key "". The list allows duplicate keys.
            /// </summary>
            public List<KeyValuePair<string, string>> ToTagList()
            {
                List<KeyValuePair<string, string>> tags = new List<KeyValuePair<string, string>>();
                if (ReaderTag != null)
                {
                    foreach (TagCfg reader in ReaderTag)
                    {
                        // Reader tags use the cleaned tag alone as the key. For example, "DF 01"
                        // becomes "DF01".
                        tags.Add(reader.ToKeyValuePair());
                    }
                }
                if (DRLSlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slotDRL in DRLSlotApplTag)
                    {
                        foreach (TagCfg drlTag in slotDRL.ApplTag)
                        {
                            KeyValuePair<string, string> keyValue = drlTag.ToKeyValuePair();
                            // The key is prefixed with "DRL-" and the slot number. For example,
                            // Tag "DF01" in slot 2 gives key "DRL-2-DF01".
                            tags.Add(new KeyValuePair<string, string>("DRL-" + slotDRL.SlotNum + "-" + keyValue.Key, keyValue.Value));
                        }
                    }
                }
                if (SlotApplTag != null)
                {
                    foreach (SlotApplTagCfg slotAppl in SlotApplTag)
                    {
                        foreach (TagCfg applTag in slotAppl.ApplTag)
                        {
                            KeyValuePair<string, string> keyValue = applTag.ToKeyValuePair();
                            // Application keys are the slot number and the tag, e.g. "2-DF01".
                            // Plain slots and application groups share this format, so a tag
                            // present in both sections appears twice under the same key.
                            tags.Add(new KeyValuePair<string, string>(slotAppl.SlotNum + "-" + keyValue.Key, keyValue.Value));
                        }
                    }
                }
                if (ApplicationTagCfgs != null)
                {
                    foreach (ApplicationTagCfg application in ApplicationTagCfgs)
                    {
                        foreach (SlotApplTagCfg slotAppl in application.SlotApplTag)
                        {
                            foreach (TagCfg applTag in slotAppl.ApplTag)
                            {
                                KeyValuePair<string, string> keyValue = applTag.ToKeyValuePair();
                                // Tags inside application groups get keys identical in format to
                                // plain slots. The group they came from is not recorded in the
                                // key.
                                tags.Add(new KeyValuePair<string, string>(slotAppl.SlotNum + "-" + keyValue.Key, keyValue.Value));
                            }
                        }
                    }
                }
                return tags;
            }
        }
        /// <summary>
        /// A described group of slots. Its SlotApplTag items appear as repeated elements directly
        /// inside &lt;ApplicationTagCfg&gt;, because XmlElement is used here rather than a wrapper
        /// array.
        /// </summary>
        public class ApplicationTagCfg
        {
            /// <summary>
            /// Has no initializer, so it is null until the serializer or a caller assigns it. The
            /// update methods iterate it without a null check.
            /// </summary>
            private SlotApplTagCfg[] _SlotApplTag;
            [XmlElement("SlotApplTag")]
            public SlotApplTagCfg[] SlotApplTag
            {
                get { return _SlotApplTag; }
                set { _SlotApplTag = value; }
            }
            /// <summary>
            /// Serialized as an attribute; the update methods do not read it.
            /// </summary>
            private string _EMVTagGroupDesc;
            [XmlAttribute("EMVTagGroupDesc")]
            public string EMVTagGroupDesc
            {
                get { return _EMVTagGroupDesc; }
                set { _EMVTagGroupDesc = value; }
            }
        }
        /// <summary>
        /// One tag, written as child elements named Tag, TagLen and TagValue, since XmlSerializer
        /// maps unmarked public fields to elements. ToString builds the string that CheckTag hands
        /// to the callbacks.
        /// </summary>
        public class TagCfg 
        {
            /// <summary>
            /// Cleans one field. It removes whitespace characters and left-pads the result with "0"
            /// so its length is even.
            /// </summary>
            private string CheckValue(string v)
            {
                // A null or blank value becomes "", so the Replace calls below never see null. The
                // result "" has length 0, which is even, so it is not padded.
                if (string.IsNullOrWhiteSpace(v)) v = "";
                
                // Removes spaces, tabs, CR and LF from anywhere in the value, so "DF 01\r\n"
                // becomes "DF01". Letter case is kept, and the characters are not checked to be
                // hex digits.
                string value = v.Replace(" ", "").Replace(Environment.NewLine, "").Replace("\t", "").Replace("\n", "").Replace("\r", "");
                // An odd length gets one leading "0": "A1B" becomes "0A1B" and "1" becomes "01".
                if (value.Length % 2 == 1)
                {
                    return "0" + value;
                }
                return value;
            }
            /// <summary>
            /// Each field defaults to "", so a TagCfg built in code starts with all three fields
            /// empty. CheckTag would drop such a tag.
            /// </summary>
            public string Tag="";
            public string TagLen="";
            public string TagValue="";
            /// <summary>
            /// The length is taken from TagLen as written; it is not computed from TagValue. For
            /// example, TagLen "2" with TagValue "A" gives "...02" + "0A", and nothing checks that
            /// the two agree.
            /// </summary>
            public override string ToString()
            {
                return CheckValue(Tag) + CheckValue(TagLen) + CheckValue(TagValue);                
            }
            /// <summary>
            /// Pairs the cleaned tag with the cleaned value and drops the length. ToTagList uses it
            /// to build its keys and values.
            /// </summary>
            public KeyValuePair<string, string> ToKeyValuePair()
            {
                return new KeyValuePair<string, string>(CheckValue(Tag),CheckValue(TagValue));
            }
        }
        /// <summary>
        /// One slot number with its tags. It is used for plain slots, for dynamic reader limit
        /// slots, and inside application groups.
        /// </summary>
        public class SlotApplTagCfg
        {
            /// <summary>
            /// Passed to the callbacks as the slot argument. It defaults to 0, the same slot number
            /// that reader tags use.
            /// </summary>
            public int SlotNum;
            /// <summary>
            /// Wrapped as &lt;ApplTags&gt; containing &lt;ApplTag&gt; items. The field starts as an
            /// empty array, so a slot created in code without tags loops zero times.
            /// </summary>
            [XmlArray("ApplTags")]
            [XmlArrayItem("ApplTag", typeof(TagCfg))]
            public TagCfg[] ApplTag = new TagCfg[0];
        }
        /// <summary>
        /// Holds a brand name and value as strings, both defaulting to "".
        /// </summary>
        public class PaymentBrandGroupCfg
        {
            public string PaymentBrandName="";
            public string PaymentBrandValue="";
        }
    }
}
