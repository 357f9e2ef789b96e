namespace Keysight.Gateways.WebDriver
{
    /// <summary>
    /// Sends WebDriver commands to an upstream WebDriver server.
    /// </summary>
    public class WebDriverProxy
    {
    }
}
