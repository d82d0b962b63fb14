/*
 * Task input key/value pair, plus a string dictionary used for definition constants.
 */
namespace DataBrowser.Flow
{
    public class Parameter
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class ParameterCollection : Dictionary<string, string>
    {
    }
}
