/*
 * Lists the info IDs a device offers and fetches the data for one.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ApolloDTE.Models
{
    interface IDeviceInfo
    {
        Task<IEnumerable<string>> GetInfoID();
        Task<IData> GetInfo(string ID);
    }
}
