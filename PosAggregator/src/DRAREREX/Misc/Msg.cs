using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace DRAREREX.Misc
{
    /// <summary>
    /// A message of the core link. On the wire it is one line holding one XML element:
    /// &lt;msg type="T" id="I" action="A" name="value" ...&gt; whose other attributes are the parameters and
    /// whose child elements are union items, named by the union, their attributes the item's parameters.
    /// </summary>
    public class Msg
    {
        private const string ROOT = "msg";
        private const string TYPE = "type";
        private const string ID = "id";
        private const string ACTION = "action";

        private readonly List<KeyValuePair<string, string>> _params = new List<KeyValuePair<string, string>>();
        private readonly List<KeyValuePair<string, Msg>> _unionItems = new List<KeyValuePair<string, Msg>>();

        public Msg(string type, string id, string action)
        {
            SourceType = type;
            SourceId = id;
            Action = action;
        }

        public string SourceType { get; private set; }
        public string SourceId { get; private set; }
        public string Action { get; private set; }

        /// <summary>The parameter's text, or null when there is none.</summary>
        public string GetParam(string name)
        {
            return _params.Where(p => p.Key == name).Select(p => p.Value).FirstOrDefault();
        }

        /// <summary>Any value is kept as text (invariant culture); null as empty.</summary>
        public void SetParam(string name, object value)
        {
            _params.RemoveAll(p => p.Key == name);
            _params.Add(new KeyValuePair<string, string>(name, value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture)));
        }

        /// <summary>A missing or empty parameter is 0.</summary>
        public int GetParamAsInt32(string name)
        {
            string value = GetParam(name);
            return string.IsNullOrEmpty(value) ? 0 : int.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>"1" and "true" are true; anything else is false.</summary>
        public bool GetParamAsBool(string name)
        {
            string value = GetParam(name);
            return value == "1" || string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        public IEnumerable<Msg> GetUnion(string name)
        {
            return _unionItems.Where(u => u.Key == name).Select(u => u.Value).ToList();
        }

        /// <summary>The line form.</summary>
        public override string ToString()
        {
            XElement root = new XElement(ROOT, new XAttribute(TYPE, SourceType ?? string.Empty),
                new XAttribute(ID, SourceId ?? string.Empty), new XAttribute(ACTION, Action ?? string.Empty));
            root.Add(_params.Select(p => new XAttribute(p.Key, p.Value)));
            root.Add(_unionItems.Select(u => new XElement(u.Key, u.Value._params.Select(p => new XAttribute(p.Key, p.Value)))));
            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>Reads the line form.</summary>
        public static Msg Parse(string line)
        {
            XElement root = XElement.Parse(line);
            Msg msg = new Msg((string)root.Attribute(TYPE), (string)root.Attribute(ID), (string)root.Attribute(ACTION));
            readParams(msg, root.Attributes().Where(a => a.Name != TYPE && a.Name != ID && a.Name != ACTION));
            foreach (XElement item in root.Elements())
            {
                Msg itemMsg = new Msg(null, null, null);
                readParams(itemMsg, item.Attributes());
                msg._unionItems.Add(new KeyValuePair<string, Msg>(item.Name.LocalName, itemMsg));
            }
            return msg;
        }

        private static void readParams(Msg msg, IEnumerable<XAttribute> attributes)
        {
            foreach (XAttribute attribute in attributes)
            {
                msg._params.Add(new KeyValuePair<string, string>(attribute.Name.LocalName, attribute.Value));
            }
        }
    }
}
