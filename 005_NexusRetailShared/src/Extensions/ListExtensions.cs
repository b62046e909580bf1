/*
 * Deep copies object graphs, chiefly product view models, by a JSON round trip through
 * Newtonsoft.Json using one shared settings object. The settings keep shared references and
 * cycles, record runtime type names so that derived types come back as themselves, and write
 * decimals exactly. The contract resolver drops Option's Name and Description, so copies do not
 * carry those values. If either direction throws, the error goes to the console and the caller
 * gets a shallow result instead.
 */
using System.Globalization;
using Nexus.Retail.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Nexus.Retail.Shared.Extensions
{
    public static class ListExtensions
    {
        /// <summary>
        /// Creates a property with custom ShouldSerialize logic.
        /// </summary>
        public static JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
        {
            // Members that are not properties, such as fields, get object as their type. Only Name
            // and Description declared on Option are marked never to serialize.
            var property = new JsonProperty
            {
                PropertyName = member.Name,
                DeclaringType = member.DeclaringType,
                PropertyType = member is System.Reflection.PropertyInfo pi ? pi.PropertyType : typeof(object)
            };

            if (member.DeclaringType == typeof(Option) && IgnoredOptionProperties.Contains(member.Name))
            {
                property.ShouldSerialize = _ => false;
            }

            return property;
        }

        /// <summary>
        /// Matching uses the member name together with an exact DeclaringType of Option, so
        /// same-named members declared on any other type still serialize.
        /// </summary>
        private static readonly HashSet<string> IgnoredOptionProperties = new HashSet<string>
        {
            nameof(Option.Name),
            nameof(Option.Description)
        };

        // Shared JSON serialization settings - optimized for complex nested object graphs
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            TypeNameHandling = TypeNameHandling.All,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ContractResolver = new ProductViewModelContractResolver(),
            FloatParseHandling = FloatParseHandling.Decimal,
            Formatting = Formatting.None,
            StringEscapeHandling = StringEscapeHandling.Default,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            Culture = CultureInfo.InvariantCulture,
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
            Converters = new List<JsonConverter> { new DecimalJsonConverter() }
        };

        /// <summary>
        /// Deep copies a List using JSON serialization with polymorphic type handling.
        /// </summary>
        public static List<T> ProductViewModelListDeepCopy<T>(this List<T> source) where T : class
        {
            // A null list yields a new empty list, not null.
            if (source == null) return new List<T>();

            try
            {
                // With PreserveReferencesHandling.Objects, an item appearing twice in the list is
                // written once with an $id and later as a $ref, so the copy also holds one shared
                // instance.
                string json = JsonConvert.SerializeObject(source, _settings);
                
                // Deserialize using the same settings
                var result = JsonConvert.DeserializeObject<List<T>>(json, _settings);
                return result ?? new List<T>();
            }
            catch (Exception ex)
            {
                // Fallback
                Console.WriteLine($"Failed to deep copy list of {typeof(T).Name}: {ex.Message}");
                // The fallback list is new, but its items are the original instances, so changes
                // to them show in the source.
                return source.ToList();
            }
        }

        /// <summary>
        /// Deep copies a single item using JSON serialization with polymorphic type handling.
        /// </summary>
        public static T ProductViewModelDeepCopy<T>(this T source) where T : class
        {
            // Unlike the list version, null stays null here.
            if (source == null) return null;

            try
            {
                string json = JsonConvert.SerializeObject(source, _settings);
                
                return JsonConvert.DeserializeObject<T>(json, _settings);
            }
            catch (Exception ex)
            {
                // Fallback
                Console.WriteLine($"Failed to deep copy {typeof(T).Name}: {ex.Message}");
                // Returns the same instance, so the caller then edits the original rather than a
                // copy.
                return source;
            }
        }

        /// <summary>
        /// Decimal converter using the invariant culture.
        /// Writes exact decimal values including trailing zeros
        /// </summary>
        private class DecimalJsonConverter : JsonConverter<decimal>
        {
            public override decimal ReadJson(JsonReader reader, Type objectType, decimal existingValue, 
                                           bool hasExistingValue, JsonSerializer serializer)
            {
                // FloatParseHandling.Decimal makes the reader hand over a decimal, which
                // Convert.ToDecimal passes through; integer tokens are widened.
                return Convert.ToDecimal(reader.Value, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// For example, 1.50m is written as the bare token 1.50, keeping the trailing zero that
            /// a double would lose.
            /// </summary>
            public override void WriteJson(JsonWriter writer, decimal value, JsonSerializer serializer)
            {
                // Write exact decimal representation without floating-point conversion
                writer.WriteRawValue(value.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Contract resolver that excludes the name, description and title properties of Options
        /// </summary>
        private class ProductViewModelContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                // Starting from the base property keeps Newtonsoft's usual name, type and value
                // access; only the ShouldSerialize rule is added.
                var property = base.CreateProperty(member, memberSerialization);
                
                if (member.DeclaringType == typeof(Option) && IgnoredOptionProperties.Contains(member.Name))
                {
                    property.ShouldSerialize = _ => false;
                }
                
                return property;
            }
        }
    }
}
