/*
 * Plain data holders for the parameter model. Parameter describes one device setting with its
 * limits, its place in tabs and groups, and optional item choices. StatusItem holds one status
 * value with its times, and ItemTuple is the id and name of one choice in their Items lists.
 */
using System.Collections.Generic;
using LORVINOR.Foundation.Protocol.Xml;

namespace LORVINOR.VsxProtocolDriver.Types
{
    public class ItemTuple : IItemTuple
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class Parameter : IParameter
    {
        public ushort SettingsVersion { get; set; }
        public ushort ConfigVersion { get; set; }
        public string ConfigId { get; set; }
        public string ConfigType { get; set; }
        public string ParameterId { get; set; }
        public string Name { get; set; }
        public Vsx.ParameterTypes Type { get; set; }
        public Vsx.ValueTypes ValueType { get; set; }
        public bool Enable { get; set; }
        public bool Visible { get; set; }
        /// <summary>
        /// Value, Min, Max, Step and DefaultValue are untyped objects; ValueType names the type
        /// they hold.
        /// </summary>
        public object Value { get; set; }
        public object Min { get; set; }
        public object Max { get; set; }
        public object Step { get; set; }
        public object DefaultValue { get; set; }
        public string UserLevel { get; set; }
        public string Unit { get; set; }
        public string TabName { get; set; }
        public string SubtabName { get; set; }
        public string GroupName { get; set; }
        public List<IItemTuple> Items { get; set; }

        /// <summary>
        /// A parameter that holds only what is needed to send a value to the device: versions,
        /// ids, value type and value.
        /// </summary>
        public static Parameter CreateLimitedParameter(ushort settingsVersion, ushort configVersion, string configId, string parameterId, Vsx.ValueTypes valueType, object value)
        {
            // Only the six given properties are set; Name, limits, Items and the rest keep their
            // defaults (null, false or zero).
            return new Parameter
            {
                SettingsVersion = settingsVersion,
                ConfigVersion = configVersion,
                ConfigId = configId,
                ParameterId = parameterId,
                ValueType = valueType,
                Value = value
            };
        }
    }

    public class StatusItem : IStatusItem
    {
        public Vsx.ValueTypes ValueType { get; set; }
        public object Value { get; set; }
        public string Name { get; set; }
        public string ConfigurationClass { get; set; }
        public string StatusItemId { get; set; }
        public ushort ConfigVersion { get; set; }
        public ushort SettingsVersion { get; set; }
        public ulong SensorTime { get; set; }
        public ulong Time { get; set; }
        public List<IItemTuple> Items { get; set; }
    }
}
