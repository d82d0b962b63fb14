namespace InvoiceVerify.Models
{
    /// <summary>
    /// A plain key and value pair. The parameterless constructor is kept so serializers can create
    /// it.
    /// </summary>
    public class KeyValueInfo
    {
        public KeyValueInfo()
        {
        }

        public KeyValueInfo(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }
}
