/*
 * Wraps a System.Text.Json node with lenient accessors: a missing field or the wrong kind of value
 * gives null, 0 or an empty list rather than throwing, while the AddField writers and ToDictionary
 * need the node to be an object. Child wrappers share the parent's nodes, and AddField clones the
 * nested node it stores.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalviRel.Security.JSON
{
    /// <summary>
    /// A JSON value: parsing and writing are System.Text.Json's.
    /// </summary>
    public class JSONObject
    {
        /// <summary>
        /// Null when the parsed text is the JSON literal null; ToString then writes null.
        /// </summary>
        private readonly JsonNode _node;

        public JSONObject()
        {
            _node = new JsonObject();
        }

        public JSONObject(string json)
        {
            // Invalid JSON throws from JsonNode.Parse.
            _node = JsonNode.Parse(json);
        }

        private JSONObject(JsonNode node)
        {
            _node = node;
        }

        public JSONObject this[string name]
        {
            get { return GetField(name); }
        }

        /// <summary>
        /// Null when this is no object or has no such field.
        /// </summary>
        public JSONObject GetField(string name)
        {
            JsonObject obj = _node as JsonObject;
            JsonNode child;
            if (obj == null || !obj.TryGetPropertyValue(name, out child))
            {
                return null;
            }
            return new JSONObject(child);
        }

        /// <summary>
        /// The text of a string value, else null.
        /// </summary>
        public string str
        {
            get
            {
                string value;
                JsonValue jsonValue = _node as JsonValue;
                return jsonValue != null && jsonValue.TryGetValue(out value) ? value : null;
            }
        }

        /// <summary>
        /// A number, or a string holding one; else 0.
        /// </summary>
        public float n
        {
            get
            {
                JsonValue jsonValue = _node as JsonValue;
                if (jsonValue == null)
                {
                    return 0;
                }
                if (jsonValue.GetValueKind() == JsonValueKind.Number)
                {
                    // Numbers are read as double and narrowed to float.
                    return (float)jsonValue.GetValue<double>();
                }
                float parsed;
                // Other values go through str: "2.5" gives 2.5 in any culture, while true or "abc"
                // gives 0.
                return float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
            }
        }

        /// <summary>
        /// The items of an array, else an empty list.
        /// </summary>
        public List<JSONObject> list
        {
            get
            {
                List<JSONObject> items = new List<JSONObject>();
                JsonArray array = _node as JsonArray;
                if (array != null)
                {
                    foreach (JsonNode item in array)
                    {
                        items.Add(new JSONObject(item));
                    }
                }
                return items;
            }
        }

        /// <summary>
        /// Each writer casts the node to an object, so calling it on an array or a plain value
        /// throws InvalidCastException.
        /// </summary>
        public void AddField(string name, string value)
        {
            ((JsonObject)_node)[name] = value;
        }

        public void AddField(string name, int value)
        {
            ((JsonObject)_node)[name] = value;
        }

        public void AddField(string name, JSONObject value)
        {
            ((JsonObject)_node)[name] = value._node == null ? null : value._node.DeepClone();
        }

        /// <summary>
        /// String fields give their text; any other field gives its JSON text.
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (KeyValuePair<string, JsonNode> field in (JsonObject)_node)
            {
                string text = new JSONObject(field.Value).str;
                // A null field becomes "null"; a number such as 5 becomes "5", and a nested object
                // becomes its JSON text.
                result[field.Key] = text ?? (field.Value == null ? "null" : field.Value.ToJsonString());
            }
            return result;
        }

        public override string ToString()
        {
            return _node == null ? "null" : _node.ToJsonString();
        }
    }
}
