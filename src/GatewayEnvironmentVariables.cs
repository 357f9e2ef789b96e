using System;

namespace Keysight.Gateways
{
    /// <summary>
    /// Reads the EPGW_* environment variables.
    /// </summary>
    public class GatewayEnvironmentVariables
    {
        /// <summary>
        /// Gets the VNC port given by EPGW_VNC_PORT.
        /// </summary>
        public virtual int? VncPort => this.GetIntValue("EPGW_VNC_PORT");

        /// <summary>
        /// Gets the WebDriver port given by EPGW_WEB_DRIVER_PORT.
        /// </summary>
        public virtual int? WebDriverPort => this.GetIntValue("EPGW_WEB_DRIVER_PORT");

        /// <summary>
        /// Returns the value of a variable, or null when it is not set.
        /// </summary>
        public virtual string? GetValue(string name)
        {
            ArgumentNullException.ThrowIfNull(name);
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// Returns the value of a variable as a number, or null when it is not set.
        /// </summary>
        public virtual int? GetIntValue(string name)
        {
            var value = this.GetValue(name);
            return value is null ? null : int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the value of a variable as a boolean, or null when it is not set.
        /// </summary>
        public virtual bool? GetBoolValue(string name)
        {
            var value = this.GetValue(name);
            return value is null ? null : bool.Parse(value);
        }
    }
}
