/*
 * Holds one licence entry: its SKU, key, id, version and entry flag.
 */
using Newtonsoft.Json;

namespace SOLNOTEC.License
{
    public struct SkuKey
    {
        public string sku;
        public string key;

        public string id;
        public string version;
        public bool isEntry;
    }
}
