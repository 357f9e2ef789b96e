/*
 * Turns parsed command-line options into an RdpOptions object for the RDP gateway. The constructor
 * keeps the Option objects that the command defines, and it passes the name and subsampling
 * options to the base binder along with "rdp". GetBoundValue copies each option's parsed value
 * into the matching RdpOptions property. It then lets the base class add its shared connection
 * settings. A constructor flag for smart-card logon replaces the parsed RDP version and is copied
 * into SmartcardLogon.
 */
using System.CommandLine.Binding;
using System.CommandLine;
using Kaponata.TurboJpeg;
using Keysight.Gateways.Rdp;

namespace Keysight.Gateways;

public class RdpGatewayOptionsBinder : GatewayConnectionOptionsBinder<RdpOptions>
{
    private readonly Option<string> serverHostname;
    private readonly Option<string> username;
    private readonly Option<string> password;
    private readonly Option<int> serverPort;
    private readonly Option<string> domain;
    private readonly Option<string> resolution;
    private readonly Option<int?> rdpVersion;
    private readonly Option<bool> rdpSecurity;
    private readonly Option<bool> tlsSecurity;
    private readonly Option<bool> nlaSecurity;
    private readonly Option<bool> extSecurity;
    private readonly Option<bool> authentication;
    private readonly Option<bool> securityNegotiation;
    private readonly Option<bool> ignoreCertificate;
    private readonly Option<string> pin;
    private readonly Option<string> readerName;
    private readonly Option<int> numOfMonitors;
    /// <summary>
    /// This is fixed at construction rather than read from the command line, so every bind made by
    /// one instance uses the same value.
    /// </summary>
    private bool enableSmartCardLogon;

    /// <summary>
    /// Every option must be non-null. The checks run in assignment order, and the first null one
    /// throws ArgumentNullException naming it. The parameter order differs from the field order,
    /// because pin and readerName follow password here, so positional callers must follow the
    /// parameters.
    /// </summary>
    public RdpGatewayOptionsBinder(
        Option<string> name,
        Option<TJSubsamplingOption> subsampling,
        Option<string> serverHostname,
        Option<string> username,
        Option<string> password,
        Option<string> pin,
        Option<string> readerName,
        Option<int> serverPort,
        Option<string> domain,
        Option<string> resolution,
        Option<int?> rdpVersion,
        Option<bool> rdpSecurity,
        Option<bool> tlsSecurity,
        Option<bool> nlaSecurity,
        Option<bool> extSecurity,
        Option<bool> authentication,
        Option<bool> securityNegotiation,
        Option<bool> ignoreCertificate,
        Option<int> numOfMonitors,
        bool enableSmartCardLogon = false)
        : base("rdp", name, subsampling)
    {
        this.serverHostname = serverHostname ?? throw new ArgumentNullException(nameof(serverHostname));
        this.username = username ?? throw new ArgumentNullException(nameof(username));
        this.password = password ?? throw new ArgumentNullException(nameof(password));
        this.pin = pin ?? throw new ArgumentNullException(nameof(pin));
        this.readerName = readerName ?? throw new ArgumentNullException(nameof(readerName));
        this.serverPort = serverPort ?? throw new ArgumentNullException(nameof(serverPort));
        this.domain = domain ?? throw new ArgumentNullException(nameof(domain));
        this.resolution = resolution ?? throw new ArgumentNullException(nameof(resolution));
        this.rdpVersion = rdpVersion ?? throw new ArgumentNullException(nameof(rdpVersion));
        this.rdpSecurity = rdpSecurity ?? throw new ArgumentNullException(nameof(rdpSecurity));
        this.tlsSecurity = tlsSecurity ?? throw new ArgumentNullException(nameof(tlsSecurity));
        this.nlaSecurity = nlaSecurity ?? throw new ArgumentNullException(nameof(nlaSecurity));
        this.extSecurity = extSecurity ?? throw new ArgumentNullException(nameof(extSecurity));
        this.authentication = authentication ?? throw new ArgumentNullException(nameof(authentication));
        this.securityNegotiation = securityNegotiation ?? throw new ArgumentNullException(nameof(securityNegotiation));
        this.ignoreCertificate = ignoreCertificate ?? throw new ArgumentNullException(nameof(ignoreCertificate));
        this.numOfMonitors = numOfMonitors ?? throw new ArgumentNullException(nameof(numOfMonitors));
        this.enableSmartCardLogon = enableSmartCardLogon;
    }

    /// <summary>
    /// Throws when bindingContext is null. Otherwise it returns a new RdpOptions for each call.
    /// </summary>
    protected override RdpOptions GetBoundValue(BindingContext bindingContext)
    {
        ArgumentNullException.ThrowIfNull(bindingContext, nameof(bindingContext));

        // Each value is whatever the parse result reports, which is the option's default or
        // default(T) when the user omitted it. RdpVersion is the exception. When
        // enableSmartCardLogon is true it is 3 whatever was passed, and otherwise it is the
        // nullable parsed value, which is null if the option was absent and has no default.
        var options = new RdpOptions
        {
            ServerHostname = bindingContext.ParseResult.GetValueForOption(this.serverHostname),
            ServerPort = bindingContext.ParseResult.GetValueForOption(this.serverPort),
            Username = bindingContext.ParseResult.GetValueForOption(this.username),
            Password = bindingContext.ParseResult.GetValueForOption(this.password),
            Pin = bindingContext.ParseResult.GetValueForOption(this.pin),
            ReaderName = bindingContext.ParseResult.GetValueForOption(this.readerName),
            Domain = bindingContext.ParseResult.GetValueForOption(this.domain),
            Resolution = bindingContext.ParseResult.GetValueForOption(this.resolution),
            RdpVersion = this.enableSmartCardLogon ? 3 : bindingContext.ParseResult.GetValueForOption(this.rdpVersion),
            RdpRdpSecurity = bindingContext.ParseResult.GetValueForOption(this.rdpSecurity),
            RdpTlsSecurity = bindingContext.ParseResult.GetValueForOption(this.tlsSecurity),
            RdpNlaSecurity = bindingContext.ParseResult.GetValueForOption(this.nlaSecurity),
            RdpNlaExtSecurity = bindingContext.ParseResult.GetValueForOption(this.extSecurity),
            RdpAuthentication = bindingContext.ParseResult.GetValueForOption(this.authentication),
            RdpNegotiateSecurity = bindingContext.ParseResult.GetValueForOption(this.securityNegotiation),
            RdpIgnoreCertificate = bindingContext.ParseResult.GetValueForOption(this.ignoreCertificate),
            RdpNumOfMonitors = bindingContext.ParseResult.GetValueForOption(this.numOfMonitors),
            SmartcardLogon = this.enableSmartCardLogon
        };

        // This runs after every RDP property is assigned, so the base class receives the complete
        // object and its values are applied last.
        this.InitializeConnectionOptions(bindingContext, options);

        return options;
    }
}
