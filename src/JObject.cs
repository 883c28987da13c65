/*
 * Wraps Newtonsoft's JObject under the same name, so callers work with the IDCSClient type while
 * most calls pass straight through. Conversion from the Newtonsoft type wraps the instance without
 * copying, so changes made through the wrapper show in the original. Conversion back out and the
 * copy constructor deep clone instead.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IDCSClient
{
    public class JObject
    {
        /// <summary>
        /// The first constructor and the implicit conversion from Newtonsoft keep the caller's
        /// instance here, not a copy.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject jObject;

        public JObject(Newtonsoft.Json.Linq.JObject jObject)
        {
            this.jObject = jObject;
        }

        /// <summary>
        /// A deep copy: later changes to either object are not seen by the other.
        /// </summary>
        public JObject(JObject other)
        {
            this.jObject = (Newtonsoft.Json.Linq.JObject)other.jObject.DeepClone();
        }

        public static JObject Parse(string json)
        {
            return new JObject(Newtonsoft.Json.Linq.JObject.Parse(json));
        }

        /// <summary>
        /// Returns null when the property is missing, as Json.NET's indexer does. Setting replaces
        /// or adds the property on the wrapped object.
        /// </summary>
        public JToken this[string propertyName]
        {
            get { return jObject[propertyName]; }
            set { jObject[propertyName] = value; }
        }

        /// <summary>
        /// null converts to null, not to a wrapper around null.
        /// </summary>
        public static implicit operator JObject(Newtonsoft.Json.Linq.JObject jObject)
        {
            return jObject == null ? null : new JObject(jObject);
        }

        /// <summary>
        /// Hands out a deep copy, so what the receiver merges into it (assertClaims does) leaves
        /// this object, such as a cached token payload, as it was.
        /// </summary>
        public static implicit operator Newtonsoft.Json.Linq.JObject(JObject jObject)
        {
            return jObject == null ? null : (Newtonsoft.Json.Linq.JObject)jObject.jObject.DeepClone();
        }

        /// <summary>
        /// Throws ArgumentException if the property already exists; use the indexer to overwrite
        /// it.
        /// </summary>
        public void Add(string propertyName, JToken value)
        {
            jObject.Add(propertyName, value);
        }

        /// <summary>
        /// Lets foreach iterate the wrapper directly, yielding name and value pairs.
        /// </summary>
        public IEnumerator<KeyValuePair<string, JToken>> GetEnumerator()
        {
            return jObject.GetEnumerator();
        }

        /// <summary>
        /// With a comparison such as OrdinalIgnoreCase, an exact match is tried first and then one
        /// using the given comparison.
        /// </summary>
        public JToken GetValue(string propertyName, StringComparison comparison)
        {
            return jObject.GetValue(propertyName, comparison);
        }

        public JToken GetValue(string propertyName)
        {
            return jObject.GetValue(propertyName);
        }

        public IEnumerable<JProperty> Properties()
        {
            return jObject.Properties();
        }

        public JProperty Property(string name)
        {
            return jObject.Property(name);
        }

        public JEnumerable<JToken> PropertyValues()
        {
            return jObject.PropertyValues();
        }

        /// <summary>
        /// Returns false when no such property existed.
        /// </summary>
        public bool Remove(string propertyName)
        {
            return jObject.Remove(propertyName);
        }

        public bool TryGetValue(string propertyName, StringComparison comparison, out JToken value)
        {
            return jObject.TryGetValue(propertyName, comparison, out value);
        }

        public bool TryGetValue(string propertyName, out JToken value)
        {
            return jObject.TryGetValue(propertyName, out value);
        }

        public void WriteTo(JsonWriter writer, params JsonConverter[] converters)
        {
            jObject.WriteTo(writer, converters);
        }

        public Task WriteToAsync(JsonWriter writer, CancellationToken cancellationToken, params JsonConverter[] converters)
        {
            return jObject.WriteToAsync(writer, cancellationToken, converters);
        }
    }
}
