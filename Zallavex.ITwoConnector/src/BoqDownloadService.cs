/*
 * Turns a BoQ ID into a local file. DownloadBoqAsync first asks the API's GraphQL endpoint for a
 * download URL, then fetches that URL and writes the bytes to a fixed temp-folder path built by
 * GetBoqFilePath. Failures along the way are logged and reported to the caller as a null path
 * rather than as an exception. ReplaceTempPathToken is a separate helper that puts the temp folder
 * into command input text, so paths named in that text point into the same folder as the
 * downloaded BoQ.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zallavex.ITwoConnector
{
    public class BoqDownloadService
    {
        /// Token embedded in input file content that gets replaced with the connector's temp folder path
        public const string TempPathToken = "[ZALLAVEX_TEMP_PATH]";

        /// <summary>
        /// Returns the local file path on success. Returns null if the URL lookup fails, the
        /// download fails, or anything throws; an ArgumentException from GetBoqFilePath for a bad
        /// ID is also caught here and becomes null.
        /// </summary>
        public async Task<string> DownloadBoqAsync(string boqId, string apiUrl, string authToken)
        {
            try
            {
                LoggingService.Log($"Starting BoQ download for ID: {boqId}");

                string s3DownloadUrl = await GetBoqDownloadUrlAsync(boqId, apiUrl, authToken);
                if (string.IsNullOrEmpty(s3DownloadUrl))
                {
                    LoggingService.Log("Failed to get S3 download URL");
                    return null;
                }

                LoggingService.Log($"Got S3 URL, downloading file...");

                // The path depends only on the ID, so downloading the same BoQ again overwrites
                // the earlier file.
                string localPath = GetBoqFilePath(boqId);
                bool success = await DownloadFileFromS3Async(s3DownloadUrl, localPath);
                if (!success)
                {
                    LoggingService.Log("Failed to download file from S3");
                    return null;
                }

                LoggingService.Log($"BoQ downloaded successfully to: {localPath}");
                return localPath;
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Error downloading BoQ {boqId}", ex);
                return null;
            }
        }

        /// <summary>
        /// Builds the name zallavex_boq_&lt;id&gt;.x84 inside Path.GetTempPath(); for example, ID
        /// "42" gives "zallavex_boq_42.x84" there. Because the ID goes into a path, both paths are
        /// resolved to full form and an ArgumentException is thrown unless the file still lies
        /// under the temp folder. Without this, an ID containing separators and parent-directory
        /// segments could resolve somewhere else.
        /// </summary>
        public static string GetBoqFilePath(string boqId)
        {
            string tempPath = Path.GetTempPath();
            string filePath = Path.Combine(tempPath, $"zallavex_boq_{boqId}.x84");

            string baseFull = Path.GetFullPath(tempPath);
            // Appending the separator makes the prefix test match whole folder names, so a sibling
            // folder whose name merely starts with the temp folder's name does not pass.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string fileFull = Path.GetFullPath(filePath);
            // The comparison ignores case, as Windows paths do.
            if (!fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Invalid BoQ ID: {boqId}", nameof(boqId));
            }

            return filePath;
        }

        /// <summary>
        /// Replaces [ZALLAVEX_TEMP_PATH] in input file content with the connector's
        /// actual temp folder path. Used for commands that need external file paths
        /// in the x84 input content (e.g. E84ex with project_folder).
        /// </summary>
        public static string ReplaceTempPathToken(string inputFileContent)
        {
            if (string.IsNullOrEmpty(inputFileContent)) return inputFileContent;
            // Null or empty content is returned unchanged. Only the trailing separator is trimmed,
            // so content can write the token followed by its own separator:
            // "[ZALLAVEX_TEMP_PATH]\a.x84" becomes "C:\Temp\a.x84" rather than "C:\Temp\\a.x84".
            string tempPath = Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar);
            return inputFileContent.Replace(TempPathToken, tempPath);
        }

        /// <summary>
        /// Returns null on a non-success HTTP status, when the response has a non-empty errors
        /// array (only the first message is logged), or when data.downloadURLForBillOfQuantities is
        /// absent. A body that is not JSON makes JObject.Parse throw, and DownloadBoqAsync catches
        /// that.
        /// </summary>
        private async Task<string> GetBoqDownloadUrlAsync(string boqId, string apiUrl, string authToken)
        {
            const string query = @"
                        query DownloadBoqForConnector($id: ID!) {
                            downloadURLForBillOfQuantities(id: $id, type: x84, options: {})
                        }";

            var variables = new { id = boqId };

            using (var httpClient = new HttpClient())
            {
                // The token goes as a Bearer header on this client only; a new HttpClient is
                // created and disposed on every call.
                httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {authToken}");

                var content = new StringContent(
                    JsonConvert.SerializeObject(new { query, variables }),
                    Encoding.UTF8,
                    "application/json"
                );

                var response = await httpClient.PostAsync($"{apiUrl}/internal/graphql", content);

                if (!response.IsSuccessStatusCode)
                {
                    LoggingService.Log($"GraphQL request failed with status: {response.StatusCode}");
                    return null;
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                var result = JObject.Parse(responseContent);

                var errors = result["errors"];
                if (errors != null && errors.HasValues)
                {
                    var errorMessage = errors[0]["message"]?.ToString() ?? "Unknown GraphQL error";
                    LoggingService.Log($"GraphQL error: {errorMessage}");
                    return null;
                }

                return result["data"]?["downloadURLForBillOfQuantities"]?.ToString();
            }
        }

        /// <summary>
        /// Reads the whole response body into memory, then writes it to localPath, replacing any
        /// existing file. Returns false on a non-success status or on any exception, such as a
        /// network or disk error.
        /// </summary>
        private async Task<bool> DownloadFileFromS3Async(string s3Url, string localPath)
        {
            using (var httpClient = new HttpClient())
            {
                try
                {
                    var response = await httpClient.GetAsync(s3Url);
                    if (!response.IsSuccessStatusCode)
                    {
                        LoggingService.Log($"S3 download failed with status: {response.StatusCode}");
                        return false;
                    }

                    var fileBytes = await response.Content.ReadAsByteArrayAsync();
                    File.WriteAllBytes(localPath, fileBytes);
                    return true;
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Error downloading from S3", ex);
                    return false;
                }
            }
        }
    }
}
