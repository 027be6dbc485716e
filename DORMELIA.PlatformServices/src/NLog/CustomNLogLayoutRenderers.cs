/*
 * Lets an NLog layout pull one named field out of a log message written as an ampersand-separated
 * key=value string. On every render the message is parsed into a dictionary, and the value stored
 * under the configured item is appended, or nothing if that key is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NLog.Config;
using NLog.LayoutRenderers;

namespace DORMELIA.PlatformServices.NLog
{
    [LayoutRenderer("query-string")]
    public class QueryStringLayoutRenderer : LayoutRenderer
    {
        /// <summary>
        /// Key looked up in the parsed message.
        /// </summary>
        public string Item { get; set; }

        protected override void Append(StringBuilder builder, global::NLog.LogEventInfo logEvent)
        {
            string value;
            if (new QueryDictionary(logEvent.FormattedMessage).TryGetValue(this.Item, out value))
                builder.Append(value);
        }


    }

    public class QueryDictionary : Dictionary<string, string>
    {
        public QueryDictionary(string queryString)
        {
            string[] parameters = queryString.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string parameter in parameters)
            {
                // Empty pieces are dropped, so "a=" yields one part and is skipped, and a value
                // holding a raw '=' splits into three parts and is skipped too.
                string[] args = parameter.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                // A repeated key keeps its last value.
                if (args.Length == 2)
                    this[args[0]] = System.Web.HttpUtility.UrlDecode(args[1]);
            }
        }
    }
}
