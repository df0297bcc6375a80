/*
 * Provides a Json.NET converter that stores a value as an encrypted string. On write it serializes
 * the value to JSON text, passes that text through the licensing library's encrypt call and writes
 * the result as a JSON string. On read it takes the string, decrypts it and deserializes the plain
 * text into the target type. ContractIgnoreAttribute is a marker placed on the converter class.
 */
namespace BRIRONO.Conference.Framework.ClientCommLib
{
    using System;
    using BRIRONO.Shared.UtilityLib;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using JsonConvert = Newtonsoft.Json.JsonConvert;
    using JsonIgnoreAttrib = Newtonsoft.Json.JsonIgnoreAttribute;
    using JsonPropAttrib = Newtonsoft.Json.JsonPropertyAttribute;
    using RequiredAttrib = Newtonsoft.Json.Required;
    using LicensingSsoCrypto = KioWare.Licensing.LicenseServerLib;

    internal class JsonConverters
    {
        [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = false )]
        internal sealed class ContractIgnoreAttribute : Attribute
        { }

        //--------------
        // CryptConverter
        //--------------
        [ContractIgnoreAttribute]
        internal sealed class CryptConverter : JsonConverter
        {
            /// <summary>
            /// Reports every type as convertible, so which members use it depends only on where it
            /// is attached.
            /// </summary>
            public override Boolean CanConvert( Type objectType )
            {
                return true;
            }

            public override Boolean CanRead
            {
                get { return true; }
            }

            public override object ReadJson( JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer )
            {
                // Fallback result: the default value for value types (e.g. 0 or false), null for
                // reference types; returned when the stored string or its decrypted text is blank.
                var retVal = objectType.IsValueType ? Activator.CreateInstance( objectType ) : null;
                string sVal = serializer.Deserialize( reader, typeof( string ) ) as string;
                if( string.IsNullOrWhiteSpace( sVal ) )
                    return retVal;

                sVal = LicensingSsoCrypto.D2sPdMd5B64( sVal );
                if( string.IsNullOrWhiteSpace( sVal ) )
                    return retVal;

                // Decrypted text is parsed with Json.NET's global default settings, not with the
                // serializer passed in.
                return JsonConvert.DeserializeObject( sVal, objectType );
            }

            public override Boolean CanWrite
            {
                get { return true; }
            }

            public override void WriteJson( JsonWriter writer, Object value, JsonSerializer serializer )
            {
                var sVal = JsonConvert.SerializeObject( value );
                sVal = LicensingSsoCrypto.E2sPdMd5B64( sVal, 30, 35 );
                serializer.Serialize( writer, sVal );
            }
        }
    }
}
