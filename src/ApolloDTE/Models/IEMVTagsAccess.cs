/*
 * Declares EMV tag operations in three parallel groups, reader, application and DRL, each
 * writable, readable by tag and readable in full for a given database and slot. It also declares a
 * database reset, queries for the slots of each group and for the databases, and
 * whole-configuration load and compare from a TAGconfig. Every member takes the HSM as a plain
 * object.
 */
using static TelsaLio.EMVTagXML;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ApolloDTE.Models
{
    interface IEMVTagsAccess
    {
        /*Permanent*/
        Task<bool> WriteReaderTag(object HSM, int database, int slot, TagCfg[] Tag);
        /// <summary>
        /// The EMV tags tab passes a one-element array with only Tag filled in and shows Tag and
        /// TagValue from each returned entry.
        /// </summary>
        Task<TagCfg[]> ReadReaderTag(object HSM, int database, int slot, TagCfg[] Tag);
        Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllReaderTags(object HSM, int database, int slot);

        Task<bool> WriteApplicationTag(object HSM, int database, int slot, TagCfg[] Tag);
        Task<TagCfg[]> ReadApplicationTag(object HSM, int database, int slot, TagCfg[] Tag);
        Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllApplicationTags(object HSM, int database, int slot);

        Task<bool> WriteDRLTag(object HSM, int database, int slot, TagCfg[] Tag);
        Task<TagCfg[]> ReadDRLTag(object HSM, int database, int slot, TagCfg[] Tag);
        Task<IEnumerable<KeyValuePair<int, TagCfg>>> ReadAllDRLTags(object HSM, int database, int slot);

        Task<bool> ResetDatabase(object HSM, int database);

        /*Non-Permanent*/
        Task<HashSet<int>> GetReaderSlots(object HSM, int database);
        Task<HashSet<int>> GetApplicationSlots(object HSM, int database);
        Task<HashSet<int>> GetDRLSlots(object HSM, int database);
        Task<Dictionary<int, string>> GetDatabases(object HSM);

        /*Configuration*/
        Task<bool> LoadTagsToDevice(object HSM, TAGconfig Tags);
        /// <summary>
        /// The EMV tags tab counts an empty result as a match and logs each remaining pair as a
        /// mismatch.
        /// </summary>
        Task<Dictionary<string, string>> CompareTagsWithDevice(object HSM, TAGconfig Tags);
    }
}
