// Stand-in for the HSM that signs the reader writes (the real one is a network HSM that can't be had here).
// It computes a real TDES CBC-MAC (zero padding, zero IV) of the data under a test key derived from the key name.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ApolloDTE.Models;

namespace HSM
{
    class SoftHsm : IHSM
    {
        private static byte[] Mac(string keyName, string dataHex)
        {
            // double length key K1 K2, used as K1 K2 K1
            byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(keyName))[..24];
            Array.Copy(key, 0, key, 16, 8);
            byte[] data = Convert.FromHexString(dataHex);
            Array.Resize(ref data, Math.Max(8, (data.Length + 7) / 8 * 8));
            using (TripleDES tdes = TripleDES.Create())
            {
                tdes.Key = key;
                byte[] cipher = tdes.EncryptCbc(data, new byte[8], PaddingMode.None);
                return cipher[^8..];
            }
        }

        /// <param name="parameter">key name, key type, initial KSN, data</param>
        public Task<string> CBCMAC(Dictionary<string, string> option, params string[] parameter)
        {
            return Task.FromResult(Convert.ToHexString(Mac(parameter[0], parameter[3]), 0, 4));
        }

        /// <param name="parameter">key name, data</param>
        public Task<string> IPAD_CBCMAC(Dictionary<string, string> option, params string[] parameter)
        {
            return Task.FromResult(Convert.ToHexString(Mac(parameter[0], parameter[1])));
        }

        public Task<string> SignMfgCmdEx(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> ModOIDSignDevCSR(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> IPADUpdateKeyEx(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> IPADUpdateFixedKey(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> IPADMfgUnbind(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> IPADPKIAuth(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> UpdateInitialKeyV1(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> UpdateFixedKeyV1(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> IPADSignCfg(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
        public Task<string> DUPKTDecrypt(Dictionary<string, string> option, params string[] parameter) { throw new NotSupportedException(); }
    }
}
