using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Utility.Json
{
    public static class Serializer
    {
        /// <summary>
        /// A null source gives default(T): null for classes, zero for value types.
        /// </summary>
        public static T ToTypeFromObject<T>(JContainer source)
        {
            if (source == null)
            {
                return default(T);
            }

            return source.ToObject<T>();
        }

        public static T ToObject<T>(string json)
        {
            if (json == null)
            {
                return default(T);
            }

            // Parse errors are not caught and reach the caller.
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
