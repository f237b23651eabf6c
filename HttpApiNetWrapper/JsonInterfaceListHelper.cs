using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace HttpApiNetWrapper
{
    /// <summary>
    /// Reads a JSON array into a List of TImpl for a member declared as IEnumerable of TInterface.
    /// </summary>
    public class JsonInterfaceListHelper<TImpl, TInterface> : JsonConverter where TImpl : TInterface
    {
        public override bool CanConvert(Type objectType) => typeof(IEnumerable<TInterface>).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            => serializer.Deserialize<List<TImpl>>(reader);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            => serializer.Serialize(writer, value);
    }
}
