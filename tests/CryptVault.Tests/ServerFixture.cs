/*
 * Builds a temporary storage tree and runs the real program against it over HTTP. The tree holds a
 * plain file, a JSON file, a nested file with an unrecognised extension, and a folder and a file
 * named with markup and URL-reserved characters. The program is launched through dotnet with that
 * folder as its argument, and the constructor blocks until its output announces it is listening.
 * Tests share Client and StorageDirectory, and Dispose stops the process before removing the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;

// Starts the real program on a temp folder, as the README does, and ends it after the tests.
public class ServerFixture : IDisposable
{
    public const string OddName = "Tom's #1 <draft> 100%"; // markup and characters that a URL reserves
    public readonly HttpClient Client = new HttpClient();
    /// <summary>
    /// The GUID in "N" form gives each fixture its own folder, so parallel or leftover runs never
    /// share files.
    /// </summary>
    public readonly string StorageDirectory = Path.Combine(Path.GetTempPath(), "cryptvault-" + Guid.NewGuid().ToString("N"));
    private readonly Process process;

    public ServerFixture()
    {
        Directory.CreateDirectory(Path.Combine(StorageDirectory, "sub", "inner"));
        File.WriteAllText(Path.Combine(StorageDirectory, "a.txt"), "hello");
        File.WriteAllText(Path.Combine(StorageDirectory, "sub", "b.json"), "{\"k\": 1}");
        File.WriteAllText(Path.Combine(StorageDirectory, "sub", "inner", "c.unknownext"), "inner");
        // OddName is used both as a folder and as the stem of a file in "sub", so the listing
        // shows the odd name twice.
        Directory.CreateDirectory(Path.Combine(StorageDirectory, "sub", OddName));
        File.WriteAllText(Path.Combine(StorageDirectory, "sub", OddName + ".txt"), "odd");

        ProcessStartInfo startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CryptVault.dll"));
        startInfo.ArgumentList.Add(StorageDirectory);
        process = Process.Start(startInfo);

        ManualResetEventSlim listening = new ManualResetEventSlim();
        // The handler is attached before BeginOutputReadLine, so no output line can be raised
        // without being checked.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null && e.Data.StartsWith("Listening for requests at"))
            {
                listening.Set();
            }
        };
        process.BeginOutputReadLine();
        // If the constructor throws, no instance exists for the caller to dispose, so it cleans up
        // itself first.
        if (!listening.Wait(TimeSpan.FromSeconds(30)))
        {
            Dispose();
            throw new InvalidOperationException("The program did not start listening.");
        }
    }

    public void Dispose()
    {
        // The program is stopped and awaited first, so it no longer uses the folder when the tree
        // is deleted.
        process.Kill();
        process.WaitForExit();
        Client.Dispose();
        Directory.Delete(StorageDirectory, true);
    }
}
