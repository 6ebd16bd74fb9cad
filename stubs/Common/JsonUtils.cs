// Replaces the cluster's PELDEBEX.Utils.Json helpers on Newtonsoft.Json.
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PELDEBEX.Utils.Json
{
    public static class JsonUtils
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UninitializedCreatorResolver()
        };

        /// <summary>Deserializes <paramref name="json"/>; throws on bad JSON.</summary>
        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }

        /// <summary>Writes the JSON of <paramref name="obj"/> to <paramref name="path"/>, replacing the file.</summary>
        public static void ToJsonFile<T>(this T obj, string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(obj, Formatting.Indented, Settings));
        }

        public static T FromJsonFile<T>(this string path)
        {
            return FromJson<T>(File.ReadAllText(path));
        }

        /// <summary>
        /// Classes Newtonsoft cannot construct (no parameterless and no single public constructor, e.g.
        /// EmailSendTransactionEntity) are created uninitialized and filled through their properties.
        /// Every other type keeps Newtonsoft's default handling.
        /// </summary>
        private sealed class UninitializedCreatorResolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(System.Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                if (contract.DefaultCreator == null && contract.OverrideCreator == null &&
                    contract.CreatorParameters.Count == 0 && !objectType.IsAbstract && !objectType.IsInterface)
                {
                    contract.DefaultCreator = () => FormatterServices.GetUninitializedObject(objectType);
                    contract.DefaultCreatorNonPublic = false;
                }
                return contract;
            }
        }
    }
}
