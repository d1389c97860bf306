/*
 * Read-only contracts for a sensor parameter and a status item as handed to users, each with a
 * list of named entries for selectable values; their kinds come from Vsx.ParameterTypes and
 * Vsx.ValueTypes.
 */
using System.Collections.Generic;
using LORVINOR.Foundation.Protocol.Xml;

namespace LORVINOR.VsxProtocolDriver.Types
{
    /// <summary>
    /// An entry of a combo box, radio button or bit field parameter, or of a combo status item.
    /// </summary>
    public interface IItemTuple
    {
        string Id { get; }

        string Name { get; }
    }

    public interface IParameter
    {
        ushort SettingsVersion { get; }
        ushort ConfigVersion { get; }
        string ConfigId { get; }
        string ConfigType { get; }
        string ParameterId { get; }
        string Name { get; }
        Vsx.ParameterTypes Type { get; }
        Vsx.ValueTypes ValueType { get; }
        bool Enable { get; }
        bool Visible { get; }
        /// <summary>
        /// Value is the only settable member of these interfaces.
        /// </summary>
        object Value { get; set; }
        object Min { get; }
        object Max { get; }
        object Step { get; }
        object DefaultValue { get; }
        string UserLevel { get; }
        string Unit { get; }
        string TabName { get; }
        string SubtabName { get; }
        string GroupName { get; }
        List<IItemTuple> Items { get; }
    }

    /// <summary>
    /// Unlike IParameter, a status item has no setter and no limits; it carries two ulong times,
    /// SensorTime and Time, and its Items list the entries of a combo status item.
    /// </summary>
    public interface IStatusItem
    {
        Vsx.ValueTypes ValueType { get; }
        object Value { get; }
        string Name { get; }
        string ConfigurationClass { get; }
        string StatusItemId { get; }
        ushort ConfigVersion { get; }
        ushort SettingsVersion { get; }
        ulong SensorTime { get; }
        ulong Time { get; }
        List<IItemTuple> Items { get; }
    }
}
