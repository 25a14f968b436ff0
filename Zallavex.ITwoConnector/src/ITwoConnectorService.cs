/*
 * Bridges a WebSocket server to a local iTWO instance. Each incoming message is parsed as a
 * CommandRequest, run through a BaselineCommand, and answered with a CommandResponse sent back
 * over the same socket. A request may first trigger a BoQ download into the temp folder and may
 * carry input text that is written to a temp file. The command's output file is read back as the
 * response payload, and the temp files are deleted afterwards. StartConnectorAsync creates the
 * BaselineCommand and StopConnector and CleanupResources clear it, so commands can only run
 * between a start and a stop. Connection status from the socket layer is raised again through this
 * class's own event.
 */
using Zallavex.ITwoConnector.Models;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using iTWO.Interfaces.Helper;
using Zallavex.ITwoConnector.Properties;

namespace Zallavex.ITwoConnector
{
    public class ITwoConnectorService
    {
        private readonly WebSocketService webSocketService;
        private readonly BoqDownloadService boqDownloadService = new BoqDownloadService();
        /// <summary>
        /// Created anew by every StartConnectorAsync call with the chosen iTWO version, and set to
        /// null on stop. ExecuteITwoCommandAsync opens and closes its channel around each command.
        /// </summary>
        private BaselineCommand iTwoCommand;

        public event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged;

        public ITwoConnectorService()
        {
            LoggingService.Log("Initializing ITwoConnectorService");
            webSocketService = new WebSocketService();
            webSocketService.MessageReceived += HandleWebSocketMessage;
            // Socket status changes are forwarded through OnConnectionStatusChanged, so
            // subscribers only need to listen to this class.
            webSocketService.ConnectionStatusChanged += (sender, e) => OnConnectionStatusChanged(e.Status, e.StatusType);
        }

        public async Task StartConnectorAsync(string authToken, string serverUrl, string ITwoVersion)
        {
            LoggingService.Log($"Starting connector using iTWO version {ITwoVersion}");
            // The BaselineCommand is replaced before the token check, so it is set even when the
            // start ends early because the token is missing.
            iTwoCommand = new BaselineCommand(ITwoVersion, false, false);

            if (string.IsNullOrEmpty(authToken))
            {
                LoggingService.Log("Authorization token is missing");
                OnConnectionStatusChanged("Disconnected", ConnectionStatusType.Disconnected);
                MessageBox.Show("Error: No auth token provided. Please configure in settings.", "Authentication Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            LoggingService.Log($"Starting connector with server URL: {serverUrl}");
            OnConnectionStatusChanged("Connecting...", ConnectionStatusType.Connecting);

            // ConnectToServer runs on a thread-pool thread and is awaited, so a caller on the UI
            // thread is not held up while it runs.
            await Task.Run(() =>
            {
                webSocketService.ConnectToServer(authToken, serverUrl, ITwoVersion);
            });
        }

        /// <summary>
        /// Does the same teardown as StopConnector but raises no status event. If CloseChannel
        /// throws, the error is logged and the field keeps its old value.
        /// </summary>
        public void CleanupResources()
        {
            LoggingService.Log("Cleaning up resources");
            webSocketService.DisconnectFromServer();

            try
            {
                iTwoCommand?.CloseChannel();
                iTwoCommand = null;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error closing iTWO channel", ex);
            }
        }

        /// <summary>
        /// Raises Disconnected right after the socket disconnect, before the channel is closed.
        /// </summary>
        public void StopConnector()
        {
            LoggingService.Log("Stopping connector");
            webSocketService.DisconnectFromServer();
            OnConnectionStatusChanged("Disconnected", ConnectionStatusType.Disconnected);

            try
            {
                iTwoCommand?.CloseChannel();
                iTwoCommand = null;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error closing iTWO channel", ex);
            }
        }

        /// <summary>
        /// Exceptions are caught here because this is an async void handler, and an exception that
        /// escaped it could not be observed by any caller. request is declared outside the try so
        /// the catch can echo its RequestId when parsing got that far. A message that fails to
        /// parse gets an error reply with a null id.
        /// </summary>
        private async void HandleWebSocketMessage(object sender, WebSocketMessageEventArgs e)
        {
            CommandRequest request = null;
            try
            {
                request = JsonConvert.DeserializeObject<CommandRequest>(e.Message);
                // Deserializing the JSON literal null, for example, gives a null request, and then
                // there is no id to echo.
                if (request == null)
                {
                    LoggingService.Log("Received invalid request format");
                    SendResponse("error", "Invalid request format", null, null);
                    return;
                }

                // The command name is the only field checked; every other request field may be
                // null.
                if (string.IsNullOrEmpty(request.ITwoCommand))
                {
                    LoggingService.Log("Received request without iTWO command");
                    SendResponse("error", "iTWO command is required", null, request.RequestId);
                    return;
                }

                await ExecuteITwoCommandAsync(request);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error handling message", ex);
                SendResponse("error", $"Error processing command: {ex.Message}", null, request?.RequestId);
            }
        }

        /// <summary>
        /// Runs these steps in order: optional BoQ download, open the channel, write the input
        /// file, choose the output path, execute, close the channel, read the output, reply. Each
        /// early return sends an error response first. The three paths are declared outside the try
        /// so the finally block can delete whichever files exist, on success and on failure.
        /// </summary>
        private async Task ExecuteITwoCommandAsync(CommandRequest request)
        {
            string inputFile = null;
            string outputFile = null;
            string downloadedBoqFile = null;

            try
            {
                LoggingService.Log($"Executing iTWO command: {request.ITwoCommand}, ObjectPath: {request.ObjectPath ?? "(none)"}");

                // Download BoQ first if provided — gets the file into the connector's temp folder
                if (!string.IsNullOrEmpty(request.BoqId))
                {
                    LoggingService.Log($"Downloading BoQ before command execution: {request.BoqId}");
                    // Uses the API URL and token stored in settings, not values from the socket
                    // message. A null result ends the request with an error before iTWO is
                    // contacted.
                    downloadedBoqFile = await boqDownloadService.DownloadBoqAsync(
                        request.BoqId,
                        Settings.Default.ApiUrl,
                        Settings.Default.AuthToken
                    );
                    if (downloadedBoqFile == null)
                    {
                        SendResponse("error", $"Failed to download BoQ: {request.BoqId}", null, request.RequestId);
                        return;
                    }
                    LoggingService.Log($"BoQ downloaded to: {downloadedBoqFile}");
                }

                // Open a fresh channel per execution to avoid stale channel state
                if (!iTwoCommand.OpenChannel())
                {
                    LoggingService.Log("Failed to open channel to iTWO");
                    SendResponse("error", "Could not open channel to iTWO", null, request.RequestId);
                    return;
                }

                // A missing object path is passed as an empty string, while a missing input file
                // is passed as null.
                string objectPath = request.ObjectPath ?? "";
                // Substitutes the temp-path token first, so input text can name files in the same
                // temp folder where the BoQ was downloaded.
                string inputContent = BoqDownloadService.ReplaceTempPathToken(request.InputFileContent);

                if (!string.IsNullOrEmpty(inputContent))
                {
                    try
                    {
                        // The command name plus a fresh GUID keeps file names distinct between
                        // requests. Empty input skips this block and leaves inputFile null.
                        inputFile = Path.Combine(Path.GetTempPath(), $"input_{request.ITwoCommand}_{Guid.NewGuid()}.xml");
                        File.WriteAllText(inputFile, inputContent);
                        LoggingService.Log($"Created input file: {inputFile}");
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogError("Failed to create input file", ex);
                        SendResponse("error", $"Failed to create input file: {ex.Message}", null, request.RequestId);
                        return;
                    }
                }

                // Prepare output file path (file doesn't exist yet - Execute() will create it)
                try
                {
                    // The GUID keeps repeated runs of the same command from sharing an output
                    // file.
                    outputFile = Path.Combine(Path.GetTempPath(), $"output_{request.ITwoCommand}_{Guid.NewGuid()}.xml");
                    LoggingService.Log($"Prepared output file path: {outputFile}");
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Failed to create output file path", ex);
                    SendResponse("error", $"Failed to create output file path: {ex.Message}", null, request.RequestId);
                    return;
                }

                LoggingService.Log($"Executing iTWO command with parameters: Command={request.ITwoCommand}, ObjectPath={objectPath}");
                var sw = Stopwatch.StartNew();

                // This call is synchronous and holds the current thread until iTWO returns. The
                // return code is the only success signal: 0 means success, and any other value is
                // reported as an error.
                int result = iTwoCommand.Execute(
                    request.ITwoCommand,     // cmd
                    objectPath,              // objPath
                    inputFile,               // inputFile
                    outputFile,              // outputFile
                    request.Data,            // data
                    -1,                      // maxDuration
                    false                    // returnDialogOK
                );

                // The channel is closed as soon as Execute returns, before the result is checked,
                // so failed and successful commands both release it.
                iTwoCommand.CloseChannel();
                sw.Stop();
                LoggingService.Log($"Command execution complete. Return code: {result}, duration: {sw.ElapsedMilliseconds}ms");

                if (result != 0)
                {
                    LoggingService.Log($"Command failed with return code: {result}");
                    SendResponse("error", $"Failed to execute command {request.ITwoCommand}. Return code: {result}", null, request.RequestId);
                    return;
                }

                string response = null;
                // A command that writes no output file still succeeds, and its response has a null
                // payload.
                if (File.Exists(outputFile))
                {
                    try
                    {
                        var readSw = Stopwatch.StartNew();
                        response = File.ReadAllText(outputFile);
                        readSw.Stop();
                        LoggingService.Log($"Read output file: {response.Length} bytes in {readSw.ElapsedMilliseconds}ms");
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogError("Failed to read output file", ex);
                        SendResponse("error", $"Failed to read output file: {ex.Message}", null, request.RequestId);
                        return;
                    }
                }

                if (response != null)
                {
                    var sendSw = Stopwatch.StartNew();
                    // The output text becomes the payload and is serialized as a JSON string
                    // inside the response.
                    SendResponse("success", $"Command {request.ITwoCommand} executed successfully", response, request.RequestId);
                    sendSw.Stop();
                    LoggingService.Log($"Command {request.ITwoCommand} completed successfully. Output: {response.Length} bytes, send duration: {sendSw.ElapsedMilliseconds}ms");
                }
                else
                {
                    SendResponse("success", $"Command {request.ITwoCommand} executed successfully", null, request.RequestId);
                    LoggingService.Log($"Command {request.ITwoCommand} completed successfully, no output");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Error executing iTWO command: {request.ITwoCommand}", ex);
                // Closes the channel in case the exception came after it was opened. The null
                // check covers a connector that was never started.
                iTwoCommand?.CloseChannel();
                SendResponse("error", $"Error executing iTWO command: {ex.Message}", null, request.RequestId);
            }
            finally
            {
                // Clean up temporary files
                CleanupFile(inputFile);
                CleanupFile(outputFile);
                // The downloaded BoQ is deleted as well, so every request that names a BoQ
                // downloads its own copy.
                CleanupFile(downloadedBoqFile);
            }
        }

        /// <summary>
        /// Ignores null, empty or missing paths, and logs rather than throws when a delete fails.
        /// This way one stuck file does not stop the finally block from removing the others.
        /// </summary>
        private void CleanupFile(string filePath)
        {
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                    LoggingService.Log($"Deleted temporary file: {filePath}");
                }
                catch (Exception ex)
                {
                    LoggingService.LogError($"Failed to delete temporary file {filePath}", ex);
                }
            }
        }

        /// <summary>
        /// Every reply, success or error, goes through here. requestId is null when the request
        /// could not be parsed.
        /// </summary>
        private void SendResponse(string status, string message, object payload, string requestId)
        {
            var response = new CommandResponse
            {
                Status = status,
                Message = message,
                Payload = payload,
                RequestId = requestId
            };

            webSocketService.SendMessage(JsonConvert.SerializeObject(response));
        }

        /// <summary>
        /// Logs, then raises ConnectionStatusChanged on the calling thread. With no subscribers,
        /// only the log entry is written.
        /// </summary>
        protected virtual void OnConnectionStatusChanged(string status, ConnectionStatusType statusType)
        {
            LoggingService.Log($"Connection status changed: {status}");
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(status, statusType));
        }
    }
}
