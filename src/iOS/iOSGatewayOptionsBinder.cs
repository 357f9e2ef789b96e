using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.IO;
using Kaponata.TurboJpeg;

namespace Keysight.Gateways.iOS
{
    /// <summary>
    /// Maps the command line onto an instance of <see cref="iOSOptions"/>.
    /// </summary>
    public class iOSGatewayOptionsBinder : GatewayConnectionOptionsBinder<iOSOptions>
    {
        private readonly Option<string> udidOption;
        private readonly Option<string> provisioningProfileOption;
        private readonly Option<string> developerCertificateOption;
        private readonly Option<string> developerCertificatePasswordOption;
        private readonly Option<string> developerDiskLocationOption;
        private readonly Option<FileInfo> oemLicenseOption;
        private readonly Option<int> screenQualityOption;
        private readonly Option<int> scalingFactorOption;
        private readonly Option<bool> restartSpringboardOption;
        private readonly Option<iOSDriverVersion?> driverVersionOption;

        /// <summary>
        /// Initializes a new instance of the <see cref="iOSGatewayOptionsBinder"/> class.
        /// </summary>
        public iOSGatewayOptionsBinder(Option<string> nameOption, Option<TJSubsamplingOption> subsamplingOption, Option<string> udidOption, Option<string> provisioningProfileOption, Option<string> developerCertificateOption, Option<string> developerCertificatePasswordOption, Option<string> developerDiskLocationOption, Option<FileInfo> oemLicenseOption, Option<int> screenQualityOption, Option<int> scalingFactorOption, Option<bool> restartSpringboardOption, Option<iOSDriverVersion?> driverVersionOption)
            : base("ios", nameOption, subsamplingOption)
        {
            this.udidOption = udidOption ?? throw new ArgumentNullException(nameof(udidOption));
            this.provisioningProfileOption = provisioningProfileOption ?? throw new ArgumentNullException(nameof(provisioningProfileOption));
            this.developerCertificateOption = developerCertificateOption ?? throw new ArgumentNullException(nameof(developerCertificateOption));
            this.developerCertificatePasswordOption = developerCertificatePasswordOption ?? throw new ArgumentNullException(nameof(developerCertificatePasswordOption));
            this.developerDiskLocationOption = developerDiskLocationOption ?? throw new ArgumentNullException(nameof(developerDiskLocationOption));
            this.oemLicenseOption = oemLicenseOption ?? throw new ArgumentNullException(nameof(oemLicenseOption));
            this.screenQualityOption = screenQualityOption ?? throw new ArgumentNullException(nameof(screenQualityOption));
            this.scalingFactorOption = scalingFactorOption ?? throw new ArgumentNullException(nameof(scalingFactorOption));
            this.restartSpringboardOption = restartSpringboardOption ?? throw new ArgumentNullException(nameof(restartSpringboardOption));
            this.driverVersionOption = driverVersionOption ?? throw new ArgumentNullException(nameof(driverVersionOption));
        }

        /// <inheritdoc/>
        protected override iOSOptions GetBoundValue(BindingContext bindingContext)
        {
            ArgumentNullException.ThrowIfNull(bindingContext);

            var options = new iOSOptions()
            {
                Udid = bindingContext.ParseResult.GetValueForOption(this.udidOption),
                ProvisioningProfile = bindingContext.ParseResult.GetValueForOption(this.provisioningProfileOption),
                DeveloperCertificate = bindingContext.ParseResult.GetValueForOption(this.developerCertificateOption),
                DeveloperCertificatePassword = bindingContext.ParseResult.GetValueForOption(this.developerCertificatePasswordOption),
                DeveloperDiskLocation = bindingContext.ParseResult.GetValueForOption(this.developerDiskLocationOption),
                OemLicense = bindingContext.ParseResult.GetValueForOption(this.oemLicenseOption)?.FullName,
                ScreenQuality = bindingContext.ParseResult.GetValueForOption(this.screenQualityOption),
                ScalingFactor = bindingContext.ParseResult.GetValueForOption(this.scalingFactorOption),
                RestartSpringboard = bindingContext.ParseResult.GetValueForOption(this.restartSpringboardOption),
                DriverVersion = bindingContext.ParseResult.GetValueForOption(this.driverVersionOption),
            };

            this.InitializeConnectionOptions(bindingContext, options);
            return options;
        }
    }
}
