using System.Diagnostics.CodeAnalysis;
using System.CommandLine;
using System.CommandLine.Binding;

namespace Keysight.Gateways
{
    /// <summary>
    /// A command line binder that can be used to bind instances of the <see cref="GatewayEnvironmentVariables"/>
    /// class.
    /// </summary>
    public class GatewayEnvironmentVariablesBinder : BinderBase<GatewayEnvironmentVariables>
    {
        /// <summary>
        /// Takes no options because nothing is read from the parse result; the shared Instance can
        /// serve every command.
        /// </summary>
        public GatewayEnvironmentVariablesBinder()
        {
        }

        /// <summary>
        /// Gets a singleton instance of the <see cref="GatewayEnvironmentVariablesBinder"/> class.
        /// </summary>
        public static GatewayEnvironmentVariablesBinder Instance { get; } = new GatewayEnvironmentVariablesBinder();

        /// <inheritdoc/>
        protected override GatewayEnvironmentVariables GetBoundValue(BindingContext bindingContext)
        {
            // A new instance on each bind, so commands never share one settings object.
            return new GatewayEnvironmentVariables();
        }
    }
}
