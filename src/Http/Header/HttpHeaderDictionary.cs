namespace Shared.Http.Header
{
    /// <summary>
    /// Header lines in the order added. A name may be added more than once; lookups ignore case.
    /// </summary>
    public class HttpHeaderDictionary
    {
        private readonly List<KeyValuePair<string, string>> _headers = new();

        public IEnumerable<KeyValuePair<string, string>> Headers => _headers;

        public void Add(string name, string value)
        {
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public bool Exists(string name)
        {
            return _headers.Exists(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The value of the name, repeated values joined with ", "; null when it is missing.
        /// </summary>
        public string GetString(string name)
        {
            var values = _headers.Where(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Select(h => h.Value).ToList();
            return values.Count == 0 ? null : string.Join(", ", values);
        }
    }
}
