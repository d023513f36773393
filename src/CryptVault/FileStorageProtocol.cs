using System;
using System.IO;
using System.Net;
using System.Text;

/// <summary>
/// Serves files and HTML directory listings from one storage folder; every request path is resolved
/// against that folder and rejected if it leaves it.
/// </summary>
class FileStorageProtocol
{
    private readonly string storageDirectory;
    private readonly bool verbose;

    public FileStorageProtocol(string storageDirectory, bool verbose)
    {
        this.storageDirectory = storageDirectory;
        this.verbose = verbose;
    }

    public void ProcessRequest(HttpListenerContext context)
    {
        // LocalPath is already URL-decoded, so "%2E%2E" arrives here as "..". Path.Combine also
        // returns the second part alone when it is rooted, so fullPath may point outside the
        // storage folder until checked.
        string filePath = context.Request.Url.LocalPath.Substring(1); // Remove leading '/'
        string fullPath = Path.Combine(storageDirectory, filePath);

        if (verbose)
        {
            Console.WriteLine("Requested file path: " + filePath + "\nFull path: " + fullPath);
        }

        // Dynamically check if the requested path is within the storage directory
        if (!IsPathInStorageDirectory(fullPath))
        {
            if (verbose)
            {
                Console.WriteLine("Unauthorized access attempt.");
            }
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            context.Response.Close();
            return;
        }

        // Directories are tested first. A path that exists as neither gets 404.
        if (Directory.Exists(fullPath))
        {
            ServeDirectory(context, fullPath);
        }
        else if (File.Exists(fullPath))
        {
            ServeFile(context, fullPath);
        }
        else
        {
            if (verbose)
            {
                Console.WriteLine("File not found.");
            }
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            context.Response.Close();
        }
    }

    private bool IsPathInStorageDirectory(string fullPath)
    {
        try
        {
            // GetFullPath resolves ".." and relative parts. Trimming the trailing separator makes
            // "C:\data" and "C:\data\" compare equal.
            string normalizedStorageDirectory = Path.GetFullPath(storageDirectory).TrimEnd(Path.DirectorySeparatorChar);
            string normalizedFullPath = Path.GetFullPath(fullPath).TrimEnd(Path.DirectorySeparatorChar);
            // The separator appended before StartsWith keeps a sibling from matching: with root
            // "C:\data", "C:\data2\x" fails because it does not start with "C:\data\". The
            // comparison ignores case.
            return normalizedFullPath.Equals(normalizedStorageDirectory, StringComparison.OrdinalIgnoreCase)
                || normalizedFullPath.StartsWith(normalizedStorageDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            // GetFullPath throws on malformed paths, such as ones with invalid characters.
            return false; // In case of any error, deny access
        }
    }

    private void ServeDirectory(HttpListenerContext context, string directoryPath)
    {
        try
        {
            string[] fileEntries = Directory.GetFiles(directoryPath);
            string[] directoryEntries = Directory.GetDirectories(directoryPath);
            string listing = GenerateDirectoryListing(directoryPath, fileEntries, directoryEntries);
            byte[] buffer = Encoding.UTF8.GetBytes(listing);
            context.Response.StatusCode = (int)HttpStatusCode.OK;
            context.Response.ContentType = "text/html";
            // Status, type and length must be set before the first write, because the headers go
            // out with it.
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.OutputStream.Close();
        }
        catch (Exception ex)
        {
            if (verbose)
            {
                Console.WriteLine("An error occurred while serving the directory listing: " + ex.Message);
            }
            context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            context.Response.Close();
        }
    }

    private void ServeFile(HttpListenerContext context, string filePath)
    {
        try
        {
            // Open the file stream
            using (FileStream fs = File.OpenRead(filePath))
            {
                // Set the response status code and content type
                context.Response.StatusCode = (int)HttpStatusCode.OK;
                // The headers are set before any body bytes are written.
                context.Response.ContentType = GetMimeType(filePath);

                // Set the content length, but do not read the entire file into memory
                context.Response.ContentLength64 = fs.Length;

                // Stream the file content in chunks
                byte[] buffer = new byte[4096]; // 4KB chunks
                int bytesRead;
                // Read returns 0 only at end of file. The last chunk may be shorter than 4096
                // bytes, so only bytesRead bytes are written.
                while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    context.Response.OutputStream.Write(buffer, 0, bytesRead);
                }
            }

            // Close the output stream to finish sending the response
            context.Response.OutputStream.Close();
        }
        catch (Exception ex)
        {
            // Log the error and respond with a 500 Internal Server Error status code
            if (verbose)
            {
                Console.WriteLine("An error occurred while serving the file: " + ex.Message);
            }
            context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            context.Response.Close();
        }
    }

    private string GenerateDirectoryListing(string directoryPath, string[] files, string[] directories)
    {
        // Doubled braces are literal CSS braces in this interpolated verbatim string. Paths and
        // names are HTML-encoded before insertion.
        string listing = $@"
            <!DOCTYPE html>
            <html>
            <head>
                <meta charset='UTF-8'>
                <meta name='viewport' content='width=device-width, initial-scale=1.0'>
                <title>Directory Listing: {WebUtility.HtmlEncode(directoryPath)}</title>
                <style>
                    body {{
                        background-color: #1a1a1a;
                        color: #f1f1f1;
                        font-family: Arial, sans-serif;
                    }}
                    .container {{
                        max-width: 800px;
                        margin: 0 auto;
                        padding: 20px;
                    }}
                    .file-item, .dir-item {{
                        display: flex;
                        align-items: center;
                        padding: 10px;
                        margin-bottom: 10px;
                        background-color: #272727;
                        border-radius: 5px;
                    }}
                    .file-item:hover, .dir-item:hover {{
                        background-color: #333333;
                    }}
                    .dir-item .icon {{
                        font-size: 20px;
                        margin-right: 10px;
                    }}
                    .dir-item .name {{
                        flex-grow: 1;
                    }}
                    .file-item .icon, .file-item .name, .file-item .download-btn {{
                        margin-right: 10px;
                    }}
                    .download-btn {{
                        padding: 5px 10px;
                        background-color: #4CAF50;
                        color: #f1f1f1;
                        border: none;
                        border-radius: 5px;
                        text-decoration: none;
                        transition: background-color 0.3s ease;
                    }}
                    .download-btn:hover {{
                        background-color: #45a049;
                    }}
                </style>
            </head>
            <body>
                <div class='container'>
                    <h2>Directory Listing: {WebUtility.HtmlEncode(directoryPath)}</h2>";

        // This is a plain string comparison against the configured root, so the parent link is
        // left out only when the path text is exactly equal to it.
        if (directoryPath != storageDirectory)
        {
            string parentDirectory = Path.GetDirectoryName(directoryPath);
            listing += $@"
                <div class='dir-item'>
                    <div class='icon'>&#128193;</div>
                    <div class='name'><a href='{GetLink(parentDirectory)}'>Parent Directory</a></div>
                </div>";
        }

        foreach (string dir in directories)
        {
            string dirName = Path.GetFileName(dir);
            listing += $@"
                <div class='dir-item'>
                    <div class='icon'>&#128193;</div>
                    <div class='name'><a href='{GetLink(dir)}'>{WebUtility.HtmlEncode(dirName)}</a></div>
                </div>";
        }

        foreach (string file in files)
        {
            string fileName = Path.GetFileName(file);
            listing += $@"
                <div class='file-item'>
                    <div class='icon'>&#128462;</div>
                    <div class='name'>{WebUtility.HtmlEncode(fileName)}</div>
                    <a class='download-btn' href='{GetLink(file)}' download>Download</a>
                </div>";
        }

        listing += @"
                </div>
            </body>
            </html>";
        return listing;
    }

    /// <summary>
    /// For example, a relative path of "a b/c.txt" gives "/a%20b/c.txt". EscapeDataString encodes
    /// '/' as %2F, and that is turned back into a separator.
    /// </summary>
    private string GetLink(string path)
    {
        // The path relative to the storage folder, each name URL-encoded and the separators kept
        return "/" + Uri.EscapeDataString(Path.GetRelativePath(storageDirectory, path)).Replace("%2F", "/");
    }

    private string GetMimeType(string filePath)
    {
        // The extension is lowercased so ".PNG" matches. A file with no extension, or any unlisted
        // extension, is served as application/octet-stream.
        switch (Path.GetExtension(filePath).ToLowerInvariant())
        {
            case ".txt": return "text/plain";
            case ".htm":
            case ".html": return "text/html";
            case ".css": return "text/css";
            case ".js": return "application/javascript";
            case ".json": return "application/json";
            case ".xml": return "application/xml";
            case ".jpg":
            case ".jpeg": return "image/jpeg";
            case ".png": return "image/png";
            case ".gif": return "image/gif";
            case ".pdf": return "application/pdf";
            case ".zip": return "application/zip";
            default: return "application/octet-stream";
        }
    }
}
