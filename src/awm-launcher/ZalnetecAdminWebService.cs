/*
 * Downloads an application update as a zip archive over HTTP and unpacks it over an installation
 * directory. The request URL comes from a template with {application} and {installedVersion}
 * placeholders. When awm-launcher.config exists next to the assembly and is not empty, the
 * constructor replaces that template with the file's text. GetUpdate reports its outcome as a
 * string: empty on success, otherwise an error text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;

namespace zalnetec.awm.launcher
{
    public class ZalnetecAdminWebService
    {
        private string UpdateUrlTemplate { get; } = "https://updates.example/api/software-update/get-update?application={application}&currentVersionString={installedVersion}";
        public string UpdateHost
        {
            get
            {
                // Throws UriFormatException if the template, such as one read from the config
                // file, is not an absolute URI.
                return new Uri(UpdateUrlTemplate).Host;
            }
        }

        public ZalnetecAdminWebService()
        {
            string configFilename = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "awm-launcher.config");
            if(File.Exists(configFilename))
            {
                // The whole file content becomes the template verbatim, including any trailing
                // newline.
                string config = File.ReadAllText(configFilename);
                if(!string.IsNullOrEmpty(config))
                {
                    UpdateUrlTemplate = config;
                }
            }

        }

        public string GetUpdate(string application, SoftwareVersion installedVersion, string installationDirectory)
        {
            string updateCachedFilePath = Path.Combine(installationDirectory, "software-update.zip");
            // Plain text replacement without URL encoding.
            string requestUrl = UpdateUrlTemplate.Replace("{application}", application).Replace("{installedVersion}", installedVersion.ToString());
            using (WebClient client = new WebClient())
            {
                try
                {
                    client.DownloadFile(requestUrl, updateCachedFilePath);
                }
                catch (WebException ex)
                {
                    // When the server answered with an error status, its response body is the
                    // returned error text; without a response, the exception message and stack
                    // trace are returned instead.
                    if (ex.Response != null)
                    {
                        using (var streamReader = new StreamReader(ex.Response.GetResponseStream()))
                        {
                            return streamReader.ReadToEnd();
                        }
                    }

                    return string.Format("{0}\r\n{1}", ex.Message, ex.StackTrace);
                }
            }
            if (File.Exists(updateCachedFilePath))
            {
                // A zero-length download is not extracted but still counts as success: the file is
                // deleted and an empty string returned.
                if (new FileInfo(updateCachedFilePath).Length > 0)
                {
                    using (ZipArchive archive = ZipFile.OpenRead(updateCachedFilePath))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // ExtractToDirectory will not overwrite existing files, so each file
                            // the archive contains is deleted first; directory entries do not
                            // match File.Exists and are left alone.
                            if (File.Exists(Path.Combine(installationDirectory, entry.FullName)))
                            {
                                File.Delete(Path.Combine(installationDirectory, entry.FullName));
                            }
                        }
                        archive.ExtractToDirectory(installationDirectory);
                    }
                }

                File.Delete(updateCachedFilePath);
                return "";
            }

            return "Update zip-File konnte nicht gefunden werden!";
        }
    }

}
