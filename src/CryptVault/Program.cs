/*
 * Starts an HTTP listener on localhost port 8080 and passes each incoming request to one shared
 * FileStorageProtocol on a thread-pool thread, with the storage root taken from the first
 * argument.
 */
using System;
using System.Net;
using System.Threading;

class Program
{
    static void Main(string[] args)
    {
        // The first command-line argument, when present, replaces the default storage root.
        string storageDirectory = args.Length > 0 ? args[0] : "C:\\Users";
        bool verbose = true; // Set this to false to disable verbose logging

        if (!HttpListener.IsSupported)
        {
            Console.WriteLine("Error: HTTP listener is not supported on this platform.");
            return;
        }

        using (HttpListener listener = new HttpListener())
        {
            string url = "http://localhost:8080/";
            listener.Prefixes.Add(url);

            try
            {
                listener.Start();
                Console.WriteLine("Listening for requests at " + url);

                FileStorageProtocol protocol = new FileStorageProtocol(storageDirectory, verbose);

                // Loops until an exception escapes; the catch below reports it, then the using
                // block disposes the listener.
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // Process the request asynchronously to handle multiple requests
                    ThreadPool.QueueUserWorkItem(_ => protocol.ProcessRequest(context));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
            }
        }
    }
}
