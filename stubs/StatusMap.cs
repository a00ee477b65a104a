// Stand-in for Braroro.Elvovia.TC.Libs.StatusMap: it holds the assets listed in assets.json in the working
// directory, where there is one.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.DataModels;
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Libs.StatusMap
{
    public interface IAssetStatusMap
    {
        Asset Get(AssetExternalKey key);
    }

    public interface IStatusMap
    {
        IAssetStatusMap Asset { get; }
    }

    public class FileStatusMap : IStatusMap, IAssetStatusMap
    {
        #region fields

        private readonly List<Asset> assets = File.Exists("assets.json")
            ? JsonConvert.DeserializeObject<List<Asset>>(File.ReadAllText("assets.json"), NewtonsoftJsonSerializer.Settings)
            : new List<Asset>();

        #endregion

        public IAssetStatusMap Asset => this;

        public Asset Get(AssetExternalKey key) =>
            assets.FirstOrDefault(a => a.ExternalId == key.ExternalId && a.SystemUid == key.SystemUid && a.Type == key.Type);
    }
}
