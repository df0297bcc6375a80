/*
 * Names four log severity kinds, each given its own single bit: 1, 2, 4 and 8.
 */
using System.Runtime.CompilerServices;

using JsonConvert = Newtonsoft.Json.JsonConvert;
using JsonIgnoreAttrib = Newtonsoft.Json.JsonIgnoreAttribute;
using JsonPropAttrib = Newtonsoft.Json.JsonPropertyAttribute;


namespace BRIRONO.Conference.Framework.Logging
{
    public enum LogType
    {
        Info = 0x1, Warn = 0x02, Err = 0x04, Diag = 0x08
    }
}
