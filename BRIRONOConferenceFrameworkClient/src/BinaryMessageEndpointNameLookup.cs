/*
 * Defines the JSON parameter shapes for the endpoint-visibility reply and for endpoint name
 * lookups, each deriving from MessageParameters. Properties serialize under one-letter JSON names.
 * Required.Always makes Json.NET reject a payload that lacks the property or carries null for it.
 * A lookup request carries a set of endpoint ids, and the response maps ids to EndpointDisplayName
 * entries.
 */
namespace BRIRONO.Conference.Framework.ClientCommLib
{
    using System.Collections.Generic;
    using JsonIgnoreAttrib = Newtonsoft.Json.JsonIgnoreAttribute;
    using JsonPropertyAttrib = Newtonsoft.Json.JsonPropertyAttribute;
    using RequiredAttrib = Newtonsoft.Json.Required;

    internal class SetEndpointVisibleResponseParams : MessageParameters
    {
        [JsonPropertyAttrib( PropertyName = "S", Required = RequiredAttrib.Always )]
        public bool Success
        { get; set; }

        /// <summary>
        /// A null reply converts to false, so a missing response reads as failure; the explicit
        /// operator wraps a bool back into a reply object.
        /// </summary>
        public static implicit operator bool( SetEndpointVisibleResponseParams value ) => value?.Success ?? false;
        public static explicit operator SetEndpointVisibleResponseParams( bool value )
            => new SetEndpointVisibleResponseParams() { Success = value };
    }

    internal class EndpointNameLookupRequestParams : MessageParameters
    {
        [JsonPropertyAttrib( PropertyName = "I", Required = RequiredAttrib.Always )]
        public HashSet<int> EndpointIds
        { get; set; }
    }

    internal class EndpointNameLookupResponseParams : MessageParameters
    {
        [JsonPropertyAttrib( PropertyName = "N", Required = RequiredAttrib.Always )]
        public IDictionary<int, EndpointDisplayName> EndpointNames
        { get; set; }
    }

    internal class EndpointDisplayName : EndpointName
    {
        public string DisplayName { get; set; }
    }
}
