[System.CodeDom.Compiler.GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.7.115.8147")]
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The build configuration of the assembly.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The file version for the assembly.
    /// </summary>
    internal const string AssemblyFileVersion = "25.3.2";

    /// <summary>
    /// The informational version for the assembly.
    /// </summary>
    internal const string AssemblyInformationalVersion = "25.3.2-46+6538ad9b6d";

    /// <summary>
    /// The name of the assembly.
    /// </summary>
    internal const string AssemblyName = "epgw";

    /// <summary>
    /// The title of the assembly.
    /// </summary>
    internal const string AssemblyTitle = "Keysight Eggplant Gateways";

    /// <summary>
    /// The version of the assembly.
    /// </summary>
    internal const string AssemblyVersion = "25.3.2.0";

    /// <summary>
    /// A value indicating whether this build is a pre-release (e.g. alpha, beta, etc.)
    /// </summary>
    internal const bool IsPrerelease = true;

    /// <summary>
    /// A value indicating whether this build is a public release (PublicRelease=true)
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// The NuGet package version for the assembly.
    /// </summary>
    internal const string NuGetPackageVersion = "25.3.2-0046";

    /// <summary>
    /// The root namespace of the assembly.
    /// </summary>
    internal const string RootNamespace = "Keysight.Gateways";

    /// <summary>
    /// The Git commit ID for the assembly.
    /// </summary>
    internal const string GitCommitId = "6538ad9b6dfff2ae19ec1b13885d9f9165a01cd8";

    /// <summary>
    /// The author date of the Git commit for the assembly.
    /// </summary>
    internal static readonly System.DateTime GitCommitAuthorDate = new System.DateTime(638840542660000000, System.DateTimeKind.Utc);

    /// <summary>
    /// The commit date of the Git commit for the assembly.
    /// </summary>
    internal static readonly System.DateTime GitCommitDate = new System.DateTime(638840542660000000, System.DateTimeKind.Utc);
}
