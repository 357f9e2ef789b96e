using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Keysight.SauceLabs;

namespace Keysight.Gateways;

/// <summary>
/// Implements calls to the SauceLabs app storage APIs.
/// </summary>
public class SauceLabsStorageCommands
{
    /// <summary>
    /// Removes an app from SauceLabs app storage.
    /// </summary>
    /// <param name="appName">
    /// The name of the app.
    /// </param>
    /// <param name="consoleWriter">
    /// A <see cref="ConsoleWriter" /> instance.
    /// </param>
    /// <param name="sauceApiClient">
    /// A <see cref="SauceApiClient" /> instance.
    /// </param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken" /> that can be used to cancel the request.
    /// </param>
    /// <returns>
    /// A task that represents the operation.
    /// </returns>
    public virtual async Task RemoveApp(
        string appName,
        ConsoleWriter consoleWriter,
        SauceApiClient sauceApiClient,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(consoleWriter);
        ArgumentNullException.ThrowIfNull(sauceApiClient);
        ArgumentNullException.ThrowIfNull(appName);

        consoleWriter.Write(new EpgwInfoMessage());

        try
        {
            // The storage listing is filtered by the app name; only a null response is treated as
            // not found.
            var response = await sauceApiClient.ListAppsFromStorage(appName, cancellationToken);

            if (response is null)
            {
                consoleWriter.Write(new EpgwProgressMessage()
                {
                    Status = EpgwConnectStatus.Error,
                    Message = $"Could not find app " + appName + ".",
                    MessageType = EpgwMessageType.Info,
                });
                return;
            }

            // Only the first match is removed when several apps share the name; an empty item list
            // makes First throw, which the catch below reports as a failed removal.
            var appId = response.Items.First().Id;

            consoleWriter.Write(new EpgwProgressMessage()
            {
                Status = EpgwConnectStatus.Processing,
                Message = $"Removing '" + appName + "'.",
                MessageType = EpgwMessageType.Info,
            });
            await sauceApiClient.RemoveFromAppStorage(appId, cancellationToken);

            consoleWriter.Write(new EpgwProgressMessage()
            {
                Status = EpgwConnectStatus.Ready,
                Message = $"Removal: Complete.",
                MessageType = EpgwMessageType.Info,
            });
        }
        catch (Exception ex)
        {
            consoleWriter.Write(new EpgwProgressMessage()
            {
                Status = EpgwConnectStatus.Error,
                Message = $"Removing '" + appName + "' from storage failed: " + ex.Message,
                MessageType = EpgwMessageType.Info,
            });
        }
    }

    /// <summary>
    /// Lists all apps present in the app storage.
    /// </summary>
    /// <param name="appName">
    /// The name of the app.
    /// </param>
    /// <param name="consoleWriter">
    /// A <see cref="ConsoleWriter" /> instance.
    /// </param>
    /// <param name="sauceApiClient">
    /// A <see cref="SauceApiClient" /> instance.
    /// </param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken" /> that can be used to cancel the request.
    /// </param>
    /// <returns>
    /// A task that represents the operation.
    /// </returns>
    public virtual async Task ListApps(
        string appName,
        ConsoleWriter consoleWriter,
        SauceApiClient sauceApiClient,
        CancellationToken cancellationToken)
    {
        // The app name is not checked here; it is passed through to the listing as is.
        ArgumentNullException.ThrowIfNull(consoleWriter);
        ArgumentNullException.ThrowIfNull(sauceApiClient);

        consoleWriter.Write(new EpgwInfoMessage());

        try
        {
            var response = await sauceApiClient.ListAppsFromStorage(appName, cancellationToken);

            if (response is null)
            {
                consoleWriter.Write(new EpgwProgressMessage()
                {
                    Status = EpgwConnectStatus.Error,
                    Message = $"Could not find app " + appName + ".",
                    MessageType = EpgwMessageType.Info,
                });
                return;
            }

            // The full listing is written as the result value, so callers read the items from the
            // message and not from a return value.
            consoleWriter.Write(new EpgwResultMessage<SauceItemsResponse>()
            {
                Status = EpgwConnectStatus.Ready,
                Value = response,
            });
        }
        catch (Exception ex)
        {
            consoleWriter.Write(new EpgwProgressMessage()
            {
                Status = EpgwConnectStatus.Error,
                Message = ex.Message,
                MessageType = EpgwMessageType.Info,
            });
        }
    }

    /// <summary>
    /// Uploads the app from the specified file path to SauceLabs app storage.
    /// </summary>
    /// <param name="path">
    /// The path from which to upload the app.
    /// </param>
    /// <param name="consoleWriter">
    /// A <see cref="ConsoleWriter" /> instance.
    /// </param>
    /// <param name="sauceApiClient">
    /// A <see cref="SauceApiClient" /> instance.
    /// </param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken" /> that can be used to cancel the request.
    /// </param>
    /// <returns>
    /// A task that represents the operation.
    /// </returns>
    public virtual async Task UploadApp(
        FileInfo path,
        ConsoleWriter consoleWriter,
        SauceApiClient sauceApiClient,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(consoleWriter);
        ArgumentNullException.ThrowIfNull(sauceApiClient);
        ArgumentNullException.ThrowIfNull(path);

        consoleWriter.Write(new EpgwInfoMessage());

        try
        {
            // A missing file is reported as an error message instead of an exception.
            if (File.Exists(path.FullName))
            {
                using FileStream fileStream = File.Open(path.ToString(), FileMode.Open, FileAccess.Read, FileShare.Read);
                // The file is sent as a multipart form with its file name in "name" and its
                // contents in "payload"; the stream stays open until the upload has finished.
                MultipartFormDataContent form = new MultipartFormDataContent();
                form.Add(new StringContent(path.Name), "name");
                form.Add(new StreamContent(fileStream), "payload");

                consoleWriter.Write(new EpgwProgressMessage()
                {
                    Status = EpgwConnectStatus.Ready,
                    Message = $"Started uploading app " + path.Name + ".",
                    MessageType = EpgwMessageType.Info,
                });

                await sauceApiClient.UploadToAppStorage(form, cancellationToken);

                consoleWriter.Write(new EpgwResultMessage<string>()
                {
                    Status = EpgwConnectStatus.Ready,
                    Value = "Uploaded app " + path.Name + " successfully.",
                    MessageType = EpgwMessageType.Info,
                });
            }
            else
            {
                consoleWriter.Write(new EpgwProgressMessage()
                {
                    Status = EpgwConnectStatus.Error,
                    Message = $"Could not find app in path {path}.",
                    MessageType = EpgwMessageType.Info,
                });
            }
        }
        catch (Exception ex)
        {
            consoleWriter.Write(new EpgwProgressMessage()
            {
                Status = EpgwConnectStatus.Error,
                Message = ex.Message,
                MessageType = EpgwMessageType.Info,
            });
        }
    }
}
