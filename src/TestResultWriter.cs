namespace Keysight.Gateways
{
    using System;
    using System.IO;
    using System.IO.Abstractions;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Responsible for writing an XUnit file with details of the test which EPGW just ran.
    /// </summary>
    public class TestResultWriter
    {
        private readonly EggplantEnvironment environment;
        private readonly Gateway gateway;
        private readonly IFileSystem fileSystem;

        /// <summary>
        /// Initializes a new instance of the <see cref="TestResultWriter"/> class.
        /// </summary>
        /// <param name="fileSystem">
        /// A file system.
        /// </param>
        /// <param name="environment">
        /// The environment in which the Eggplant Gateway runs.
        /// </param>
        /// <param name="gateway">
        /// The gateway which is connected to the system under test.
        /// </param>
        public TestResultWriter(IFileSystem fileSystem, EggplantEnvironment environment, Gateway gateway)
        {
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
            this.environment = environment ?? throw new ArgumentNullException(nameof(environment));
            this.gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TestResultWriter"/> class.
        /// </summary>
        /// <remarks>
        /// Required for NSubstitute.
        /// </remarks>
        protected TestResultWriter()
        {
        }

        /// <summary>
        /// Writes a test result file to a .xml file in xunit format.
        /// </summary>
        /// <param name="path">
        /// The path to the file to write.
        /// </param>
        /// <param name="automationId">
        /// The ID of the test suite or test case which is being executed.
        /// </param>
        /// <param name="status">
        /// The execution status of the test.
        /// </param>
        /// <param name="output">
        /// Console output to include in the test results.
        /// </param>
        /// <param name="runDate">
        /// The time at which the test suite or case was run,
        /// </param>
        /// <param name="elapsed">
        /// The amount of time the test suite or case took to run.
        /// </param>
        public virtual void Write(string path, string? automationId, string status, string? output, DateTimeOffset runDate, TimeSpan elapsed)
        {
            // FileMode.Create overwrites any existing file at the path.
            using (Stream fileStream = this.fileSystem.File.Open(path, FileMode.Create, FileAccess.Write))
            {
                // Disposing the writer flushes the XML before the stream is closed.
                using (XmlTextWriter writer = new XmlTextWriter(fileStream, Encoding.UTF8))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.WriteStartDocument();

                    writer.WriteStartElement("testsuites");

                    // run date and elapsed are on the <testsuite> element
                    writer.WriteStartElement("testsuite");
                    writer.WriteAttributeString("package", "epgw");
                    writer.WriteAttributeString("name", "test");
                    // "R" gives the RFC1123 format in invariant culture, e.g. "Mon, 01 Jan 2024
                    // 10:00:00 GMT".
                    writer.WriteAttributeString("RunDate", runDate.ToString("R"));
                    // Invariant culture makes sure the decimal separator is always a period, e.g.
                    // 1.5 seconds is written as "1.5".
                    writer.WriteAttributeString("elapsed", elapsed.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    writer.WriteStartElement("properties");

                    // Write useful properties about the environment.
                    WriteProperty(writer, "OS", this.environment.OSDescription);
                    WriteProperty(writer, "OSFamily", this.environment.OSFamily);

                    // EPVersion is written only when Eggplant is installed; otherwise the property
                    // is left out.
                    if (this.environment.EggplantInstalled)
                    {
                        WriteProperty(writer, "EPVersion", this.environment.EggplantVersion);
                    }

                    WriteProperty(writer, "EPGateway", this.gateway.ShortName);
                    WriteProperty(writer, "EPGatewayVersion", this.environment.GatewayVersion);

                    // write the automation id property
                    if (automationId is not null)
                    {
                        WriteProperty(writer, "AutomationID", automationId);
                    }

                    // end of </properties>
                    writer.WriteEndElement();

                    // write the status of the test, in the XML (JUnit) standard format
                    writer.WriteStartElement("testcase");
                    // The status string is written exactly as given, with no checking.
                    writer.WriteAttributeString("status", status);
                    writer.WriteStartElement("system-out");
                    // The system-out element is always written, and is empty when there is no
                    // output.
                    if (output is not null)
                    {
                        writer.WriteString(output);
                    }

                    // The end calls must close elements in reverse order: system-out, testcase,
                    // testsuite, testsuites.
                    writer.WriteEndElement();

                    // end of </testcase>
                    writer.WriteEndElement();

                    //// end of </testsuite>
                    writer.WriteEndElement();

                    //// end of </testsuites>
                    writer.WriteEndElement();

                    writer.WriteEndDocument();
                }
            }
        }

        private static void WriteProperty(XmlWriter writer, string name, string value)
        {
            writer.WriteStartElement("property");
            writer.WriteAttributeString("name", name);
            writer.WriteAttributeString("value", value);
            writer.WriteEndElement();
        }
    }
}
