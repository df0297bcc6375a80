/*
 * Base for records that serialize with Newtonsoft.Json: ToJson writes compact single-line JSON of
 * the object, and FromJson parses JSON into any requested type.
 */
using Newtonsoft.Json;
using System;

namespace BRIRONO.Conference.Framework.ClientCommLib
{
    [Serializable]
    internal class JsonableObj
    {
        public virtual string ToJson()
        {
            return ToJson(this);
        }

        public static string ToJson(JsonableObj value)
        {
            return JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.None);
        }

        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
