using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace HttpApiNetWrapper.HttpApiObjects.ExternalService
{
    /// <summary>
    /// Values is a list even when the criterion has a single value.
    /// </summary>
    public interface ISearchCriteria
    {
        /// <summary>
        /// Search criteria subset name
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Array of available criteria values
        /// Each criteria item must be provided in this format regardless of actual number of options. 
        /// For object type the serialized value is JSON object. 
        /// For image object the base64 encoded pixels in JPEG format
        /// </summary>
        IEnumerable<string> Values { get; }
    }
}
