// Stand-in for the Dalledor framework (outside code): setup controls of Dalledor.Setup and Dalledor.Setup.Controls.
using System;

namespace Dalledor.Setup
{
    /// <summary>
    /// A setup control (a page of a settings dialog) a host shows.
    /// </summary>
    public interface ISetupControl
    {
    }
}

namespace Dalledor.Setup.Controls
{
    /// <summary>
    /// UI hint: edit the property with a check box.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class CheckBoxSettingControlAttribute : Attribute
    {
    }

    /// <summary>
    /// UI hint: edit the property with an up-down control.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class UpDownSettingControlAttribute : Attribute
    {
        public int DecimalPlaces { get; set; }
    }

    /// <summary>
    /// UI hint: edit the property with a rectangle selector.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RectangleSettingControlAttribute : Attribute
    {
    }
}
