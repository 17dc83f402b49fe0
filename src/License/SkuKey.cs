/*
 * Licence record as a value type holding sku, key, id, version and bundle strings plus an isEntry
 * flag; copies are made on assignment.
 */
using System.Security.Cryptography;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    public struct SkuKey
    {
        public string sku;
        public string key;
        public string id;
        public string version;
        public string bundle;
        public bool isEntry;
    }
}
