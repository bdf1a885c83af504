/*
 * Declares the CA public key operations a device can offer, addressed by database and slot:
 * listing databases, loading, reading and removing one key, clearing or reading all keys, and bulk
 * loading or comparing a whole CAPKeys set. Every member takes the HSM as a plain object and
 * returns a Task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using static TelsaLio.CAPK;

namespace ApolloDTE.Models
{
    interface ICAPKAccess
    {
        //Database
        Task<Dictionary<int, string>> GetDatabases(object HSM);

        //CAPK
        Task<bool> LoadKeyToDevice(object HSM, int database, int slot, CAPKItem key);
        Task<CAPKItem> ReadKeyFromDevice(object HSM, int database, int slot, CAPKItem key);
        Task<bool> RemoveKeyFromDevice(object HSM, int database, int slot, CAPKItem key);
        Task<bool> ClearAllKeys(object HSM, int database);
        Task<IEnumerable<KeyValuePair<int, CAPKItem>>> ReadAllKeys(object HSM, int database);

        //File
        Task<bool> LoadkeysToDevice(object HSM, CAPKeys Keys);
        Task<Dictionary<string, string>> CompareKeysWithDevice(object HSM, CAPKeys Keys);
    }
}
