/*
 * Holds one result record: configuration id, result id, name and value. All four are set once by
 * the constructor and exposed read-only.
 */
namespace LORVINOR.Foundation.Protocol.Xml
{
    public class ElementResult
    {
        private string _configId = string.Empty;
        private string _resultId = string.Empty;
        private string _name = string.Empty;
        private string _value = string.Empty;

        public ElementResult(string configId, string resultId, string name, string value)
        {
            _configId = configId;
            _resultId = resultId;
            _name = name;
            _value = value;
        }

        public string ConfigId
        {
            get { return _configId; }
        }

        /// <summary>
        /// Returns the resultId passed to the constructor.
        /// </summary>
        public string ParameterId
        {
            get { return _resultId; }
        }

        public string Name
        {
            get { return _name; }
        }

        public string Value
        {
            get { return _value; }
        }
    }
}
