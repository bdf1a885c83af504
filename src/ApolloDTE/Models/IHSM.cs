/*
 * Declares the operations an HSM client offers. Every member has the same shape: a dictionary of
 * named string options, any number of string parameters through a params array, and an
 * asynchronous string result. The device and tag interfaces take the HSM as a plain object rather
 * than this type, and the EMV tags tab only offers its Set operations when Global.Hsm is not null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ApolloDTE.Models
{
    public interface IHSM
    {
        /// <summary>
        /// Because parameter is a params array, callers may pass zero or more strings; what each
        /// position means is set by the implementation.
        /// </summary>
        Task<string> SignMfgCmdEx(Dictionary<string, string> option, params string[] parameter);

        Task<string> ModOIDSignDevCSR(Dictionary<string, string> option, params string[] parameter);

        Task<string> CBCMAC(Dictionary<string, string> option, params string[] parameter);
        Task<string> IPAD_CBCMAC(Dictionary<string, string> option, params string[] parameter);


        Task<string> IPADUpdateKeyEx(Dictionary<string, string> option, params string[] parameter);

        Task<string> IPADUpdateFixedKey(Dictionary<string, string> option, params string[] parameter);

        Task<string> IPADMfgUnbind(Dictionary<string, string> option, params string[] parameter);

        Task<string> IPADPKIAuth(Dictionary<string, string> option, params string[] parameter);

        Task<string> UpdateInitialKeyV1(Dictionary<string, string> option, params string[] parameter);
        Task<string> UpdateFixedKeyV1(Dictionary<string, string> option, params string[] parameter);


        Task<string> IPADSignCfg(Dictionary<string, string> option, params string[] parameter);

        Task<string> DUPKTDecrypt(Dictionary<string, string> option, params string[] parameter);
    }
}
