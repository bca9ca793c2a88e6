/*
 * Builds a diagnostic archive of restaurant data and, optionally, log files, and can upload it to
 * a presigned URL. RunExport starts the work on a thread-pool task and returns at once.
 * CollectDebugDataZip recreates an export folder next to the plugin assembly and fills it with one
 * JSON file per data set through CollectDebugData and ExportFile. It can add a nested logs.zip,
 * and then CreateZipArchive zips the folder into the plugin directory and removes the folder. The
 * uploading overload sends that archive with an HTTP PUT and deletes the local copy only after the
 * upload succeeds. Failures are logged rather than thrown to callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using ZenreTec.Plugin.Utils;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;

namespace ZenreTec.Plugin.Services
{
    public static class DebugExportService
    {
        /// <summary>
        /// Runs without logs and without an upload, so the archive stays in the plugin directory;
        /// the task is not awaited and the returned path is discarded.
        /// </summary>
        public static void RunExport()
        {
            Task.Run(() => CollectDebugDataZip(false, false));
        }

        /// <summary>
        /// When both flags are true, pluginLogsOnly takes precedence over includeLogs; see
        /// CollectDebugDataZip.
        /// </summary>
        public static void RunExport(string presignedUrl, bool includeLogs, bool pluginLogsOnly)
        {
            Task.Run(() =>
            {
                try
                {
                    var zipPath = CollectDebugDataZip(includeLogs, pluginLogsOnly);
                    // An empty path means collection failed and was already logged, so there is
                    // nothing to upload.
                    if (string.IsNullOrEmpty(zipPath)) return;
                    // Wait blocks this pool thread until the upload ends. An upload failure comes
                    // back wrapped in an AggregateException, so the delete below is skipped and
                    // the archive stays on disk.
                    UploadToS3(zipPath, presignedUrl).Wait();
                    File.Delete(zipPath);
                    LogUtils.LogDebug($"Local archive deleted: {zipPath}");
                }
                catch (Exception e)
                {
                    LogUtils.LogError($"Export failed. Error message: {e.Message}");
                }
            });
        }

        private static string CollectDebugDataZip(bool includeLogs, bool pluginLogsOnly)
        {
            try
            {
                // The export folder and the archive both live beside the running plugin assembly.
                var pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (pluginDirectory == null)
                {
                    LogUtils.LogError("Can`t get Plugin directory");
                    return string.Empty;
                }

                var exportDirectory = Path.Combine(pluginDirectory, "export");
                LogUtils.LogDebug($"Start collecting debug data to path: {exportDirectory}");

                // Removing a folder left over from an earlier run keeps stale files out of the new
                // archive.
                if (Directory.Exists(exportDirectory))
                {
                    Directory.Delete(exportDirectory, true);
                }

                Directory.CreateDirectory(exportDirectory);

                CollectDebugData(exportDirectory);
                // Plugin-only logs win over the full log folder, and with both flags false no logs
                // are added.
                if (pluginLogsOnly) AddPluginLogsAsZip(exportDirectory);
                else if (includeLogs) AddCashServerLogsAsZip(exportDirectory);

                LogUtils.LogDebug("Collecting debug data is finished");

                var zipPath = CreateZipArchive(pluginDirectory, exportDirectory);
                LogUtils.LogDebug($"Archive created successfully: {Path.GetFileName(zipPath)}");
                return zipPath;
            }
            catch (Exception e)
            {
                LogUtils.LogError($"Exporting debug data failed. Error message: {e.Message}");
            }

            // Reached only after an exception, and callers treat the empty string as meaning no
            // archive.
            return string.Empty;
        }

        /// <summary>
        /// Each ExportFile call writes one JSON file, so the folder ends up with seven files, each
        /// named after its entity.
        /// </summary>
        private static void CollectDebugData(string exportDirectory)
        {
            var sections = PluginContext.Operations.GetRestaurantSections();

            // One schema lookup is made per section, and the list keeps the same order as
            // sections.
            var schemas = sections
                .Select(section => PluginContext.Operations.TryGetSectionSchemaByRestaurantSection(section))
                .ToList();

            ExportFile(exportDirectory, "sections", sections);
            ExportFile(exportDirectory, "schemas", schemas);
            ExportFile(exportDirectory, "orders", PluginContext.Operations.GetOrders(false, false));
            ExportFile(exportDirectory, "reserves", PluginContext.Operations.GetReserves());
            ExportFile(exportDirectory, "restaurant", PluginContext.Operations.GetHostRestaurant());
            ExportFile(exportDirectory, "terminal", PluginContext.Operations.GetHostTerminal());
            ExportFile(exportDirectory, "menu", PluginContext.Operations.GetHierarchicalMenu());
        }

        private static string CreateZipArchive(string directoryFullPath, string exportDirectory)
        {
            // The name comes from the local clock with one-second resolution, and the file goes in
            // the plugin directory rather than inside the folder being zipped.
            var zipFileName = $"export-{DateTime.Now:yyyy-dd-M-HH-mm-ss}.zip";
            var zipFilePath = Path.Combine(directoryFullPath, zipFileName);

            LogUtils.LogDebug($"Creating archive: {zipFilePath}");
            ZipFile.CreateFromDirectory(exportDirectory, zipFilePath);

            LogUtils.LogDebug($"Deleting export directory: {exportDirectory}");
            // The folder is deleted only after the archive is written. If zipping throws, the
            // folder remains until the next run clears it.
            Directory.Delete(exportDirectory, true);

            return zipFilePath;
        }

        private static async Task UploadToS3(string filePath, string presignedUrl)
        {
            try
            {
                LogUtils.LogDebug($"Starting upload to S3: {filePath}");

                using (var client = new WebClient())
                {
                    // The request is a PUT of the raw file bytes to the presigned URL as given,
                    // with a zip content type.
                    client.Headers.Add("Content-Type", "application/zip");
                    await client.UploadFileTaskAsync(new Uri(presignedUrl), "PUT", filePath);
                    LogUtils.LogDebug("File uploaded successfully to S3");
                }
            }
            catch (Exception e)
            {
                LogUtils.LogError($"Upload to S3 failed. Error message: {e.Message}");
                // Rethrowing makes RunExport skip deleting the local archive.
                throw;
            }
        }

        private static void AddCashServerLogsAsZip(string exportDirectory)
        {
            try
            {
                var cashServerPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "iiko", "CashServer", "Logs");

                // A missing log folder is not an error, and the export goes on without logs.zip.
                if (!Directory.Exists(cashServerPath))
                {
                    LogUtils.LogDebug($"CashServer log directory not found: {cashServerPath}");
                    return;
                }

                // The log archive is nested inside the export folder, so the final archive holds
                // logs.zip alongside the JSON files.
                var logsZipPath = Path.Combine(exportDirectory, "logs.zip");
                ZipFilesToArchive(Directory.GetFiles(cashServerPath, "*.*", SearchOption.AllDirectories), cashServerPath, logsZipPath);
            }
            catch (Exception e)
            {
                // Log failures are swallowed so that the data export still completes.
                LogUtils.LogError($"Failed to create logs archive: {e.Message}");
            }
        }

        private static void AddPluginLogsAsZip(string exportDirectory)
        {
            try
            {
                var pluginName = PluginPathUtils.GetPluginDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(pluginName))
                {
                    LogUtils.LogDebug("Cannot determine plugin directory name for log collection");
                    return;
                }

                var cashServerPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "iiko", "CashServer", "Logs");

                if (!Directory.Exists(cashServerPath))
                {
                    LogUtils.LogDebug($"CashServer log directory not found: {cashServerPath}");
                    return;
                }

                // Only the log files that PluginPathUtils matches for this plugin's folder name
                // are taken.
                var logFiles = PluginPathUtils.GetPluginLogFiles(cashServerPath, pluginName);
                if (logFiles.Length == 0)
                {
                    LogUtils.LogDebug($"No plugin log files found for: {pluginName}");
                    return;
                }

                LogUtils.LogDebug($"Found {logFiles.Length} plugin log files for: {pluginName}");

                var logsZipPath = Path.Combine(exportDirectory, "logs.zip");
                ZipFilesToArchive(logFiles, cashServerPath, logsZipPath);
            }
            catch (Exception e)
            {
                LogUtils.LogError($"Failed to create plugin logs archive: {e.Message}");
            }
        }

        /// <summary>
        /// Every file must lie under basePath, because each entry name is cut from the full path by
        /// position.
        /// </summary>
        private static void ZipFilesToArchive(string[] files, string basePath, string zipPath)
        {
            LogUtils.LogDebug($"Creating logs archive: {zipPath}");
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    // With basePath C:\Logs and file C:\Logs\sub\a.log, skipping 7+1 characters
                    // leaves sub\a.log, which is stored as sub/a.log so that entry paths use
                    // forward slashes.
                    var entryName = file.Substring(basePath.Length + 1).Replace("\\", "/");
                    try
                    {
                        // Sharing ReadWrite and Delete lets the file be read while another process
                        // keeps writing to it or deleting it.
                        using (var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var entryStream = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open())
                        {
                            fileStream.CopyTo(entryStream);
                        }
                    }
                    catch (IOException)
                    {
                        // A file that cannot be opened is left out, and the remaining files are
                        // still archived.
                        LogUtils.LogDebug($"Skip locked file: {file}");
                    }
                }
            }
            LogUtils.LogDebug($"Logs archive created successfully: {zipPath}");
        }

        private static void ExportFile<T>(string exportDirectory, string entity, T data)
        {
            // The timestamp suffix uses the same format as the archive name.
            var filePath = Path.Combine(exportDirectory, $"{entity}-{DateTime.Now:yyyy-dd-M-HH-mm-ss}.json");
            var json = data.SerializeObject(Formatting.None);
            File.WriteAllText(filePath, json);
        }
    }
}
